/*
 * Builds a PMI manager from hand-wired experience and interface prefabs, gives it one PMI
 * experience for a viewed model, and checks the parsed definition, then clearing. The two prefab
 * builders fill the manager's serialized fields. The test waits for the definition to finish
 * processing before asserting on its scale, grouping, views, line mesh and visibility. After
 * clearing it runs a frame before checking that the panel is withdrawn.
 */
using System;
using System.Collections.Generic;
using SELVOTIA;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.CADLoad;
using XR.General;
using Xunit;
using Tests.Root;

namespace Tests.Other
{
    /// <summary>V13: a model's PMI (product manufacturing information) loaded from its experience and shown.</summary>
    public class PMITests : OtherServerScene
    {
        /// <summary>
        /// One part whose transform has 2 on its diagonal, and two dimensions of different types,
        /// of which dimension 7 carries two coloured lines. Of the two views, only "Front"
        /// references a dimension.
        /// </summary>
        private const string PMI =
            "<File tag=\"Pump PMI\">" +
            "<Part id=\"1\" tag=\"root_geom\" transform=\"2 0 0 0 2 0 0 0 2 0 0 0\"/>" +
            "<Dimension id=\"7\" type=\"Linear\" tag=\"Length\"><Line start=\"0 0 0\" end=\"1 0 0\" col_r=\"255\" col_g=\"0\" col_b=\"0\"/><Line start=\"0 0 0\" end=\"0 1 0\" col_r=\"0\" col_g=\"255\" col_b=\"0\"/></Dimension>" +
            "<Dimension id=\"8\" type=\"Note\" tag=\"Weld\"><Line start=\"0 0 0\" end=\"0 0 1\"/></Dimension>" +
            "<View3D id=\"1\" viewName=\"Front\"><DimId id=\"7\"/></View3D>" +
            "<View3D id=\"2\" viewName=\"Empty\"/>" +
            "</File>";

        private static PMIInterfacePanel InterfacePanel()
        {
            // The preview row prefab, one copied into the overview for each model with PMI.
            GameObject rowPrefab = Prefab("PMIPreviewRow");
            // The row component sits on the prefab object itself, and it is this component, not
            // the object, that is later handed to the panel as the row prefab.
            PMIPreviewRow row = rowPrefab.AddComponent<PMIPreviewRow>();
            RootScene.SetSerialized(row, "_pmiNameText", Prefab("Name", rowPrefab.transform).AddComponent<TextMeshProUGUI>());
            GameObject progress = Prefab("Progress", rowPrefab.transform);
            RootScene.SetSerialized(progress.AddComponent<ProgressPanelViewModel>(), "_progressBar", Prefab("Bar", progress.transform).AddComponent<Image>());
            RootScene.SetSerialized(row, "_blockingProgressPanel", progress.GetComponent<ProgressPanelViewModel>());
            GameObject error = Prefab("Error", rowPrefab.transform);
            ErrorPanelViewModel errorVM = error.AddComponent<ErrorPanelViewModel>();
            RootScene.SetSerialized(errorVM, "_titleText", Prefab("Title", error.transform).AddComponent<TextMeshProUGUI>());
            RootScene.SetSerialized(errorVM, "_errorText", Prefab("Text", error.transform).AddComponent<TextMeshProUGUI>());
            RootScene.SetSerialized(row, "_blockingErrorPanel", errorVM);
            RootScene.SetSerialized(row, "_toggleOnImage", Prefab("Toggle", rowPrefab.transform).AddComponent<Image>());

            var single = new GameObject("SinglePMI");
            // Left inactive; the panel only keeps a reference to it as its single-PMI control
            // panel.
            single.SetActive(false);
            SinglePMIControlPanel singlePanel = single.AddComponent<SinglePMIControlPanel>();
            var panelObject = new GameObject("PMIPanel");
            // The object is inactive while the panel component is added and its fields are set, so
            // the component does not wake until SetActive(true) below, after every reference is in
            // place.
            panelObject.SetActive(false);
            panelObject.AddComponent<RectTransform>();
            PMIInterfacePanel panel = panelObject.AddComponent<PMIInterfacePanel>();
            RootScene.SetSerialized(panel, "_titleText", Add<TextMeshProUGUI>("Title"));
            RootScene.SetSerialized(panel, "_backButton", new GameObject("Back"));
            RootScene.SetSerialized(panel, "_minimiseButton", new GameObject("Minimise"));
            RootScene.SetSerialized(panel, "_pmiOverviewPanel", new GameObject("Overview"));
            RootScene.SetSerialized(panel, "_pmiPreviewRowPrefab", row);
            RootScene.SetSerialized(panel, "_pmiPreviewRowParent", Add<RectTransform>("Rows", panelObject.transform));
            RootScene.SetSerialized(panel, "_controlAllButtonsContainer", new GameObject("ControlAll"));
            RootScene.SetSerialized(panel, "_singlePMIControlPanel", singlePanel);
            panelObject.SetActive(true);
            return panel;
        }

        private static PMIExperienceManager ExperiencePrefab()
        {
            // The PMI view model's pieces: a definition root and a dimension drawn as a mesh.
            GameObject dimension = Prefab("PMIDimension");
            // The test later reads the generated line mesh from this MeshFilter's sharedMesh.
            dimension.AddComponent<MeshFilter>();
            dimension.AddComponent<MeshRenderer>();
            GameObject prefab = Prefab("PMIExperience");
            PMIViewModel view = prefab.AddComponent<PMIViewModel>();
            RootScene.SetSerialized(view, "_pmiDefinition", Prefab("PMIDefinition"));
            RootScene.SetSerialized(view, "_pmiDimension", dimension);
            RootScene.SetSerialized(view, "_pmiPart", Prefab("PMIPart"));
            RootScene.SetSerialized(view, "_pmiView", Prefab("PMIView"));
            PMIExperienceManager experience = prefab.AddComponent<PMIExperienceManager>();
            RootScene.SetSerialized(experience, "_pmiViewModel", view);
            return experience;
        }

        [Fact]
        public void V13_PMI()
        {
            FileCacheManager cache = ConnectedCache();
            try
            {
                CoreInterface();
                PMIManager manager = Create<PMIManager>("PMIManager",
                    "_pmiExperienceManagerPrefab", ExperiencePrefab(), "_pmiInterfacePanel", InterfacePanel());
                manager.Initialise();
                Assert.Same(manager, PMIManager.Instance);
                Assert.False(manager.InterfacePanel.IsShowing);

                Guid id = AddExperience("pmi.xml", PMI);
                // The viewed model, whose unit scale the PMI takes (as the model viewer calls it).
                var container = new GameObject("Models");
                new GameObject("Pump").transform.SetParent(container.transform, false);
                // The unit scale of 0.5 pairs with the part transform's scale of 2, and the
                // definition's object is then expected to have a local scale of 1, which equals 2
                // × 0.5.
                var file = new CADFile { Id = PlateModel, Name = "Pump", ModifiedDate = DateTime.UtcNow, UnitScale = 0.5f };
                AssemblyManager.Instance.ManageAssembly(container, file);
                Transform model = AssemblyManager.Instance.Root.transform;
                manager.ManageNewPMIExperience(-1, model, file, new List<Experience> { new Experience(id, "Pump PMI", "PMI", DateTime.UtcNow, "package.tallafen") });

                // The panel is offered, with a row for the model; the definition is built under the model, its dimensions hidden.
                Assert.True(manager.InterfacePanel.IsAvailable);
                Assert.True(ApplicationManager.Instance.PMIAvailable);
                PMIViewModel view = manager.GetComponentInChildren<PMIViewModel>();
                // The definition is built over several frames, so frames are pumped until it
                // exists and reports itself processed before anything is read from it.
                RunUntil(() => view.CurrentPMIDefinition != null && view.CurrentPMIDefinition.DefinitionProcessed);
                PMIDefinition definition = view.CurrentPMIDefinition;
                Assert.Equal("Pump PMI", definition.ElementName);
                Assert.Equal(2f, definition.RootScale);
                Assert.Equal(1f, definition.ElementObject.transform.localScale.x);
                Assert.Same(model, definition.ElementObject.transform.parent);
                // The preview row's text shows the model name from the CADFile ("Pump"), not the
                // PMI file's tag ("Pump PMI").
                Assert.Equal("Pump", manager.InterfacePanel.GetComponentInChildren<PMIPreviewRow>(true).GetComponentInChildren<TextMeshProUGUI>(true).text);

                // Dimensions are grouped by type; the view without dimensions is dropped.
                Assert.Equal(new[] { "Linear", "Note" }, definition.PMISymbolGroupings.ConvertAll(g => g.ElementName));
                // View "Empty" has no DimId children and is dropped, leaving only "Front".
                Assert.Single(definition.Views);
                Assert.Equal("Front", definition.Views[0].ElementName);
                PMIDimension length = definition.Dimensions[0];
                Mesh lines = length.ElementObject.GetComponent<MeshFilter>().sharedMesh;
                // The expected vertex matches the lines' start and end points in order: indices 0
                // and 1 are the first line, (0,0,0) to (1,0,0), and indices 2 and 3 are the
                // second, so index 3 is its end, (0,1,0).
                Assert.Equal(new Vector3(0f, 1f, 0f), lines.vertices[3]);
                // The first line's col_r 255, col_g 0 and col_b 0 become the unit colour (1,0,0).
                Assert.Equal(new Color(1f, 0f, 0f), lines.colors[0]);
                // Dimensions are created hidden.
                Assert.False(length.ElementObject.activeSelf);

                // Showing a group shows its dimensions and leaves the definition part-shown.
                definition.PMISymbolGroupings[0].PMIElementVisibilityChanged(true);
                Assert.True(length.ElementObject.activeSelf);
                // Only the Linear group has been shown and the Note group stays hidden, so the
                // definition is Mixed rather than fully shown.
                Assert.Equal(PMIElement.PMIElementVisibilityState.Mixed, definition.ElementVisibilityState);

                // Clearing removes the model's PMI and withdraws the panel.
                manager.ClearPMIPanels();
                // A frame is run so that work deferred to the next frame has happened before the
                // availability flags are read.
                PlayerLoop.RunFrame();
                Assert.False(ApplicationManager.Instance.PMIAvailable);
                Assert.False(manager.InterfacePanel.IsAvailable);
            }
            finally
            {
                // Runs even when an assertion fails, so the assembly manager's model and the
                // registered cache do not carry over into later tests.
                AssemblyManager.Instance.Clear();
                Managers.Remove<FileCacheManager>(cache);
            }
        }
    }
}
