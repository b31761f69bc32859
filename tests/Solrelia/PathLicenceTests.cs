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
            // The layout row's toggles, each on its toggle as in the menu prefab.
            MenuRowLayoutManage row = SceneWiring.Create<MenuRowLayoutManage>("LayoutRow");
            foreach (InteractionMenuToggle toggle in row.GetComponentsInChildren<InteractionMenuToggle>(true))
            {
                if (toggle.GetComponent<UnityEngine.UI.Toggle>() == null) toggle.gameObject.AddComponent<UnityEngine.UI.Toggle>();
                toggle.Initialise();
            }
            row.Initialise();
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
            panel.OnRecordNewPathButtonPressed();
            RunUntil(() => panel.ErrorPanel.gameObject.activeSelf);
        }
    }
}
