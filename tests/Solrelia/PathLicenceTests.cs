using System.Reflection;
using Solrelia.PathAnalysis;
using Solrelia.PathAnalysis.OrthogonalAnimation;
using Solrelia.PathAnalysis.UI;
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
    /// panel only through the time-and-motion licence check, which the licence service refuses. P10 then
    /// records from where the check's callback leads; P12's run behind the check is in PathAnimationTests.
    /// </summary>
    public class PathLicenceTests : XRTestServer
    {
        /// <summary>The layout scene's menu, layout behaviour, path-analysis manager with its panel and straight-line animation manager, initialised as the layout scene does.</summary>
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
            // The layout behaviour initialises the straight-line animation manager after the path-analysis manager.
            SceneWiring.Create<OrthogonalAnimationManager>("OrthogonalAnimation").Initialise();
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
        public void P10_RecordPathsBehindLicence()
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

            // Behind the check: the licence's callback opens the recording page, whose start button records the
            // user's head (the scene's gaze transform) while it walks 2 m; the monitor page's complete button stops it.
            // The layout scene's component manager follows moved parts while recording.
            Transform head = new GameObject("Gaze").AddComponent<GazeManagerDesktop>().transform;
            Tests.Root.CoreUIScene.Wired<ComponentManager>("Components", "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            manager.RecorderPollRate = 0.05f;
            panel.DisplayStartRecordingInterface();
            SceneWiring.Get<PathAnalysisPageStartRecording>(panel, "_startRecordingPage").OnStartRecordingButtonPressed();
            PathRecorder recorder = head.GetComponent<PathAnalysisTransformTracker>().LinkedRecorder;
            for (int step = 1; step <= 4; step++)
            {
                head.position = new Vector3(0f, 0f, 0.5f * step);
                RunUntil(() => recorder.Path.Nodes.Count > step);
            }
            SceneWiring.Get<PathAnalysisPageMonitorRecording>(panel, "_recordingInProgressPage").OnCompleteRecordingButtonPressed();

            // The completed page shows the recorded definition: one user path from the start to 2 m on.
            PathAnalysisDefinition recorded = SceneWiring.Get<PathAnalysisOverviewInterface>(panel, "_pathOverviewPage").CurrentPathAnalysisDefinition;
            Path path = Assert.Single(recorded.Paths);
            Assert.Equal(TrackedObjectType.User, path.TrackedObjectType);
            Assert.Equal(Vector3.zero, path.StartNode.Position);
            Assert.Equal(new Vector3(0f, 0f, 2f), path.LastNode.Position);
            Assert.Equal(2f, path.TotalDistance, 3);
            Assert.True(recorded.GetTotalElapsedTime() >= 4 * 0.05);
            Assert.False(manager.IsRecordingInProgress);
        }

        [Fact]
        public void P10_RecordingEndsWhenItsLastRecorderStops()
        {
            PathAnalysisPanel panel = CreateScene(out PathAnalysisManager manager);
            Transform head = new GameObject("Gaze").AddComponent<GazeManagerDesktop>().transform;
            Tests.Root.CoreUIScene.Wired<ComponentManager>("Components", "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            panel.DisplayStartRecordingInterface();
            SceneWiring.Get<PathAnalysisPageStartRecording>(panel, "_startRecordingPage").OnStartRecordingButtonPressed();
            Assert.True(manager.IsRecordingInProgress);

            // The head's tracker passes its completion check: its recorder, the group's only one, stops on its own,
            // and the group ends as if completed by the button.
            head.GetComponent<PathAnalysisTransformTracker>().SetCompletionCheckFunction(() => true, true);
            PlayerLoop.RunFrames(2);
            Assert.False(manager.IsRecordingInProgress);
            Assert.Equal(InterfaceState.RecordingCompleted, panel.CurrentInterfaceState);
        }

        [Fact]
        public void P12_StraightLineAnimationRefusedWithoutLicence()
        {
            PathAnalysisPanel panel = CreateScene(out PathAnalysisManager _);
            OrthogonalAnimationManager animation = OrthogonalAnimationManager.Instance;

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

    /// <summary>
    /// P12 behind the licence check, in the layout scene: a loaded part set up for a straight-line run and played.
    /// </summary>
    public class PathAnimationTests
    {
        [Fact]
        public void P12_StraightLineAnimationBehindLicence()
        {
            using (var scene = new Tests.TallafenJobs.LayoutSceneTests())
            {
                // The layout scene's path-analysis manager with its panel, and its straight-line animation manager, as the layout behaviour wakes them.
                typeof(TimeAndMotionLicenseManager).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic)
                    .SetValue(null, System.Activator.CreateInstance(typeof(TimeAndMotionLicenseManager), true));
                PathAnalysisManager paths = PathAnalysisManager.Instance;
                typeof(SceneWiring).GetMethod("Wire", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { paths, 6 });
                SceneWiring.Create<PlayerManager>("PlayerManager");
                Tests.Root.CoreUIScene.Wired<GlobalMaterialsManager>("GlobalMaterials", 0, "_ghostCloneMaterial", new Material(Shader.Find("Standard")) { name = "Ghost" });
                scene.OpenLayout();
                paths.Initialise();
                OrthogonalAnimationManager animation = Tests.Root.CoreUIScene.Wired<OrthogonalAnimationManager>("OrthogonalAnimation");
                animation.Initialise();
                XRTestServer.RunUntil(() => scene.Layouts.HasLayoutLoaded && BaseComponentManager.Instance.GetComponentForInstance(2) != null);
                ComponentInstance part = BaseComponentManager.Instance.GetComponentForInstance(2);
                Vector3 start = part.transform.position;

                // Behind the check: the licence's callback enters the mode; the part picked on the layout is set up to
                // run 1 m along z at 0.5 m/s, once.
                typeof(OrthogonalAnimationManager).GetMethod("EnterOrthogonalAnimationMode", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(animation, null);
                animation.SetLayoutPartSelectEnabled(true);
                animation.ComponentPartSelected(part);
                animation.SetCurrentState(OrthogAnimState.SetStartPosition);
                animation.ConfirmOrthogonalAnimationStartPosition();
                part.transform.position = start + new Vector3(0f, 0f, 1f);
                animation.ConfirmOrthogonalAnimationEndPosition();
                Assert.Equal(start, part.transform.position);
                Assert.Equal(2f, animation.CurrentComponent.TargetTime, 3);
                animation.CurrentAnimationLoopToggled(false);
                animation.CompleteAnimationSetup();
                Assert.Equal(OrthogAnimState.EndConfirmationMode, animation.OrthogonalAnimationState);
                OrthogonalAnimationComponent animated = Assert.Single(animation.ActiveOrthogonalAnimations);

                // Played, the part moves along the straight line, 0.5 m in the first second, and stops at the end
                // of its run (to within the last frame's step), as it does not loop.
                animation.PlayAllAnimations();
                PlayerLoop.RunFrames(60);
                Vector3 moved = part.transform.position - start;
                Assert.Equal(Vector2.zero, new Vector2(moved.x, moved.y));
                Assert.Equal(0.5, moved.z, 0.02);
                PlayerLoop.RunFrames(90);
                Vector3 end = part.transform.position;
                Assert.Equal(animated.EndPosition.z, end.z, 0.01);
                PlayerLoop.RunFrames(10);
                Assert.Equal(end, part.transform.position);

                // The undo manager outlives the scene: it gets back what leaving the mode gives back (leaving it here
                // stops at the core UI scene's transition toggle, which this scene does not link to its menu row).
                paths.SetUndoManagerAvailable(true);
                UndoManager.Instance.SetIsIgnoringMoveActions(false);
            }
        }
    }
}
