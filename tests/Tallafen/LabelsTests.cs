/*
 * Drives the guides scene's labels panel from start to finish. It opens a guide with its assembly,
 * wires the panel to a label manager and an inactive label prefab, and sets one label a page
 * through the settings field. It then picks the model and its second tree level, and checks the
 * manager's level, page count and showing text as the panel pages forward. Destroying the panel at
 * the end checks that it leaves the panels manager's list.
 */
using System.Linq;
using Tallafen.Guides;
using Tallafen.Guides.Labels;
using Tallafen.Guides.UI;
using Tests.XR;
using UnityEngine;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>G9: the labels panel labels one tree level of a guide's assembly.</summary>
    public class LabelsTests
    {
        [Fact]
        public void G9_Labels()
        {
            using (var scene = new GuideSceneTests())
            {
                GuideAssembly assembly = GuideModel.OpenWithAssembly(scene);
                LabelsPanel panel = LabelsPanel.Instance;
                // The guides scene's label manager.
                LabelManager labels = Tests.Root.CoreUIScene.Wired<LabelManager>("Labels", 1);
                PlayerLoop.RunFrame();
                SceneWiring.Set(panel, "_labelManager", labels);
                // The label prefab, not a scene object.
                var prefabs = new GameObject("LabelPrefabs");
                // With its parent inactive, the prefab's own components do not run as a live scene
                // object.
                prefabs.SetActive(false);
                var prefab = new GameObject("NodeLabel", typeof(RectTransform));
                prefab.transform.SetParent(prefabs.transform, false);
                Tests.Root.CoreUIScene.Wired<NodeLabel>(prefab, 2);
                SceneWiring.Set(labels, "_nodeLabelPrefab", prefab);
                Assert.True(panel.ShowLabelPanelButton);

                // The settings field: one label a page.
                SceneWiring.Get<TMPro.TMP_InputField>(panel, "_maximumLabelsInput").text = "1";
                // Ending the edit is what reads the field's text into the manager's maximum.
                panel.OnEndEdit();
                Assert.Equal(1, labels.MaximumLabels);

                // The model's button, then the second level's button: the two plates, one a page.
                Transform models = SceneWiring.Get<Transform>(panel, "_modelButtonContainer");
                Assert.Equal("Plate assembly", models.GetChild(0).GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text);
                models.GetChild(0).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                Transform levels = SceneWiring.Get<Transform>(panel, "_levelButtonContainer");
                Assert.Equal(assembly.MaxTreeLevel + 1, levels.childCount);
                // The second button, at index 1, picks tree level 2, as the level check below
                // shows.
                levels.GetChild(1).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

                Assert.Equal(2, labels.CurrentLevel);
                Assert.Equal(2, labels.LabelsThisLevel.Count);
                // Two labels at one label a page give two pages.
                Assert.Equal(2, labels.MaxPages);
                Assert.True(labels.ModelLabelsShowing);
                TMPro.TextMeshProUGUI showing = SceneWiring.Get<TMPro.TextMeshProUGUI>(panel, "_labelsShowingText");
                // Page 0 shows labels from 0 up to 1 out of 2; page numbers start at zero.
                Assert.Equal("Showing labels \n 0 - 1 / 2", showing.text);
                panel.NextButtonClicked();
                Assert.Equal(1, labels.CurrentPage);
                Assert.Equal("Showing labels \n 1 - 2 / 2", showing.text);

                // A guide panel destroyed leaves the panels manager's list.
                UnityEngine.Object.DestroyImmediate(panel.gameObject);
                // ReferenceEquals is used because Unity's == treats a destroyed object as equal to
                // null.
                Assert.DoesNotContain(Solrelia.Panels.PanelsManager.Instance.AllPanels, p => ReferenceEquals(p, panel));
            }
        }
    }
}
