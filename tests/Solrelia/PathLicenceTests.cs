using System.Reflection;
using Solrelia.PathAnalysis;
using Solrelia.PathAnalysis.OrthogonalAnimation;
using Solrelia.InteractionMenu;
using Solrelia.Panels;
using Tallafen.ProductionLayout;
using Tests.XR;
using UnityEngine;
using XR.General;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>
    /// P10 and P12: recording paths and straight-line animation are reached from the path-analysis
    /// panel only through the time-and-motion licence check, which the licence service refuses.
    /// </summary>
    public class PathLicenceTests : XRTestServer
    {
        /// <summary>The layout scene's menu, layout behaviour and path-analysis manager with its panel, initialised as the layout scene does.</summary>
        private PathAnalysisPanel CreateScene(out PathAnalysisManager manager)
        {
            // The application builds its time-and-motion licence singleton once, on its licensing manager.
            typeof(TimeAndMotionLicenseManager).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, System.Activator.CreateInstance(typeof(TimeAndMotionLicenseManager), true));
            SceneWiring.Create<InteractionMenuManager>("InteractionMenu");
            SceneWiring.Create<PanelsManager>("Panels");
            SceneWiring.Create<PanelsManagerInterface>("PanelsInterface").Initialise();
            SceneWiring.Create<LayoutBehaviour>("Layout");
            SceneWiring.Create<PlayerManager>("PlayerManager");
            // The layout menu's toggles carry a toggle and a canvas group, as in the menu prefab.
            foreach (InteractionMenuToggle toggle in MenuRowLayoutManage.Instance.GetComponentsInChildren<InteractionMenuToggle>(true))
            {
                if (toggle.GetComponent<UnityEngine.UI.Toggle>() != null) continue;
                toggle.gameObject.AddComponent<UnityEngine.UI.Toggle>();
                toggle.gameObject.AddComponent<CanvasGroup>();
                typeof(InteractionMenuSelectable).GetField("_hasInitialised", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(toggle, false);
                toggle.Initialise();
            }
            manager = Wired<PathAnalysisManager>("PathAnalysis", 6);
            manager.Initialise();
            return SceneWiring.Get<PathAnalysisPanel>(manager, "_pathPanel");
        }

        /// <summary>As <see cref="SceneWiring.Create{T}"/>, for a scene object whose panels nest deeper.</summary>
        private static T Wired<T>(string name, int depth) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            T component = go.AddComponent<T>();
            typeof(SceneWiring).GetMethod("Wire", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { component, depth });
            go.SetActive(true);
            return component;
        }

        [Fact]
        public void P10_RecordPathsRefusedWithoutLicence()
        {
            PathAnalysisPanel panel = CreateScene(out PathAnalysisManager manager);
            Assert.Same(manager, PathAnalysisManager.Instance);
            Assert.False(manager.TMLicenseManager.HasCheckedOutTimeAndMotionLicense);

            // "Record a new path" asks the licence service first; it refuses, so the recording page never opens.
            TMPro.TMP_Text title = SceneWiring.Get<TMPro.TMP_Text>(panel.ErrorPanel, "_titleText");
            panel.OnRecordNewPathButtonPressed();
            RunUntil(() => !string.IsNullOrEmpty(title.text));
            Assert.Equal("Time and Motion License", title.text);
            Assert.True(panel.ErrorPanel.gameObject.activeInHierarchy);
            Assert.False(manager.TMLicenseManager.HasCheckedOutTimeAndMotionLicense);
            Assert.False(SceneWiring.Get<Component>(panel, "_startRecordingPage").gameObject.activeSelf);
        }

        [Fact]
        public void P12_StraightLineAnimationRefusedWithoutLicence()
        {
            PathAnalysisPanel panel = CreateScene(out PathAnalysisManager _);
            OrthogonalAnimationManager animation = SceneWiring.Create<OrthogonalAnimationManager>("OrthogonalAnimation");
            animation.Initialise();
            Assert.Same(animation, OrthogonalAnimationManager.Instance);

            // The panel's button asks for the licence with the menu's progress and error displays; the refusal keeps the mode off.
            var menuError = (Component)InteractionMenuManager.Instance.ErrorDisplayInterface;
            TMPro.TMP_Text title = SceneWiring.Get<TMPro.TMP_Text>(menuError, "_titleText");
            panel.OnEnterOrthogonalAnimationModeButtonPressed();
            RunUntil(() => !string.IsNullOrEmpty(title.text));
            Assert.Equal("Time and Motion License", title.text);
            Assert.True(menuError.gameObject.activeInHierarchy);
            Assert.False(animation.InOrthogonalAnimationMode);
            Assert.Equal(OrthogAnimState.NotInOrthogAnimMode, animation.OrthogonalAnimationState);
        }
    }
}
