using System;
using System.Linq;
using Tallafen.Guides;
using Tallafen.Guides.UI;
using Tests.Root;
using Tests.XR;
using UnityEngine;
using XR.General;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>G4: in operator mode the part of the step is grabbed onto its ghost and the step's tool point is used with the tool picked on the tool panel.</summary>
    public class OperatorToolsTests : RootScene
    {
        /// <summary>The guides scene's toolbox with its flat screwdriver, the activator prefab it places, the curves the tools fade by, and the desktop tool panel on its canvas.</summary>
        private static void CreateTools()
        {
            var linear = new AnimationCurve { keys = new[] { new Keyframe(0f, 0f) { outTangent = 1f }, new Keyframe(1f, 1f) { inTangent = 1f } } };
            CoreUIScene.Wired<AnimationCurves>("Curves", "_tallafenCurve", linear, "_logCurve", linear, "_linearFlat", linear);
            new GameObject("Audio").AddComponent<AudioFeedbackManager>();

            GuideSceneTests.GhostMaterials(linear);
            Func<string, Material> material = name => new Material(Shader.Find("Standard")) { name = name };

            // The layout scene's grouping manager measures what the grab behaviour carries.
            CoreUIScene.Wired<Tallafen.ProductionLayout.GroupingManager>("Grouping", 0, "_groupingIndicator", GameObject.CreatePrimitive(PrimitiveType.Cube),
                "_groupingIndicatorMaterial", material("grouping"), "_preDefinedColours", new Color[0]);

            // The activator prefab is an asset: it sits under an inactive holder and wakes only in its copies.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var activator = new GameObject("FlatScrewdriverClockwise");
            activator.transform.SetParent(prefabs.transform, false);
            CoreUIScene.Wired<ToolActivator>(activator, 1, "_activatorType", ActivatorType.FlatScrewdriverClockwise);
            activator.SetActive(true);

            ToolboxRE toolbox = CoreUIScene.Wired<ToolboxRE>("Toolbox", 1, "_flatScrewdriverClockwise", activator);
            SceneWiring.Set(SceneWiring.Get<FlatScrewdriver>(toolbox, "_flatScrewdriver"), "_toolMat", new Material((Shader)null) { name = "Tool" });
            SceneWiring.Set(SceneWiring.Get<FlatScrewdriver>(toolbox, "_flatScrewdriver"), "_toolType", GuidesTool.FlatScrewdriver);

            var canvas = new GameObject("ToolCanvas", typeof(RectTransform)).AddComponent<Canvas>();
            canvas.worldCamera = Camera.main;
            OperatorToolPanel panel = CoreUIScene.Wired<OperatorToolPanel>("OperatorToolPanel", 1);
            panel.transform.SetParent(canvas.transform, false);
        }

        /// <summary>
        /// The demo guide with its assembly, whose step the author gives a ghost in front of the assembly and a flat
        /// screwdriver point from the palette, then switches to operator mode from the step panel.
        /// </summary>
        private static ProgressTracker OperatorStep(GuideSceneTests scene, out GuideAssemblyNode part, out ToolActivator point)
        {
            CreateTools();
            GuideAssembly assembly = GuideModel.OpenWithAssembly(scene);
            part = assembly.TopNode;
            GhostMethods.AddGhost(part);
            point = Toolbox.Instance.CreateNewToolActivator(ActivatorType.FlatScrewdriverClockwise);
            PlayerLoop.RunFrame();

            // The step panel's mode toggle, which the user turns round to: the step is reloaded for the operator.
            BaseGazeManager.Instance.FPSPointerManagerTransform.Rotate(Vector3.up, 180f);
            GuidesUI.StepPanel.OnToggleModePressed();
            PlayerLoop.RunFrames(3);
            Assert.True(GuidesManager.Instance.IsOperatorMode);
            return GuidesManager.Instance.ProgressTracker;
        }

        /// <summary>The operator turns back to the part ahead, holds the trigger, moves the pointer by the given offset and lets go.</summary>
        private static void Carry(GuideAssemblyNode part, Vector3 offset)
        {
            var gaze = BaseGazeManager.Instance;
            var gestures = BaseGestureManager.Instance;
            gaze.FPSPointerManagerTransform.rotation = Quaternion.identity;
            PlayerLoop.RunFrames(2);
            var raycaster = InteractionMenuManager.Instance.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            SceneWiring.Set(InteractionMenuManager.Instance, "_graphicRaycaster", raycaster);
            Raise(gestures, "PointerTriggerPressed");
            PlayerLoop.RunFrames(2);
            Assert.True(GuidesGrabBehaviour.Instance.IsGrabbing);
            // A grip pressed and let go during the carry starts no grip and leaves the menu usable.
            Raise(gestures, "GripFollowButtonDown");
            Raise(gestures, "GripFollowButtonUp");
            Assert.True(raycaster.enabled);
            gaze.FPSPointerManagerTransform.position += offset;
            PlayerLoop.RunFrames(2);
            Raise(gestures, "PointerTriggerReleased");
            PlayerLoop.RunFrames(3);
        }

        [Fact]
        public void G4_OperatorPartsAndTools()
        {
            using (var scene = new GuideSceneTests())
            {
                ProgressTracker progress = OperatorStep(scene, out GuideAssemblyNode part, out ToolActivator point);
                GuidesGhost ghost = Assert.Single(progress.GhostsThisStep);
                Assert.Same(ghost, part.TargetGhost);
                Assert.Same(point, Assert.Single(progress.ToolActivatorsThisStep));

                // The assembly carried onto its ghost snaps into place.
                Vector3 target = ghost.ActiveTransform.position;
                Carry(part, target - part.ActiveTransform.position);
                Assert.True(part.FinalPositionReached);
                Assert.Equal(target, part.ActiveTransform.position);
                Assert.Equal(1, progress.GhostsHitThisStep);

                // The screwdriver point's tool panel: the flat screwdriver is taken from the toolbox and turned in the point.
                OperatorToolPanel.Instance.ShowPanel(point);
                SceneWiring.Get<UnityEngine.UI.Button>(OperatorToolPanel.Instance, "_flatScrewdriverButton").onClick.Invoke();
                Assert.Equal(GuidesTool.FlatScrewdriver, Toolbox.Instance.EquippedTool.ToolType);
                XRTestServer.RunUntil(() => point.HasBeenActivated);
                Assert.False(Toolbox.Instance.ToolEquipped);
                Assert.Equal(1, progress.ToolActivatorsHitThisStep);

                // The step is complete.
                progress.CheckStepComplete();
                Assert.True(progress.StepComplete);
                Assert.False(progress.CurrentStepFailed);
            }
        }

        /// <summary>A part carried onto the first of its two ghosts shows that ghost's snap comment.</summary>
        [Fact]
        public void G4_SnapCommentOfReachedGhost()
        {
            using (var scene = new GuideSceneTests())
            {
                CreateTools();
                GuideAssemblyNode part = GuideModel.OpenWithAssembly(scene).TopNode;
                GhostMethods.AddGhost(part);
                GhostMethods.AddGhost(part);
                part.GhostsThisStep[0].SetSnapCommentText("First seated");
                BaseGazeManager.Instance.FPSPointerManagerTransform.Rotate(Vector3.up, 180f);
                GuidesUI.StepPanel.OnToggleModePressed();
                PlayerLoop.RunFrames(3);

                Carry(part, part.TargetGhost.ActiveTransform.position - part.ActiveTransform.position);
                Assert.False(part.FinalPositionReached);
                Assert.Equal("First seated", SceneWiring.Get<TMPro.TMP_Text>(GuideSnapCommentManager.Instance.SnapEventPanel, "_errorText").text);
            }
        }

        /// <summary>In select mode a click on empty space, after the pointer has left the part, selects nothing and fails nothing.</summary>
        [Fact]
        public void G4_SelectOnEmptySpace()
        {
            using (var scene = new GuideSceneTests())
            {
                ProgressTracker progress = OperatorStep(scene, out GuideAssemblyNode _, out ToolActivator _);
                GuidesUI.StepPanel.ToggleSelectionMode(true);
                Transform pointer = BaseGazeManager.Instance.FPSPointerManagerTransform;
                pointer.rotation = Quaternion.identity;
                PlayerLoop.RunFrames(2);
                pointer.rotation = Quaternion.LookRotation(Vector3.up);
                PlayerLoop.RunFrames(2);
                Raise(BaseGestureManager.Instance, "PointerTriggerPressed");
                Assert.False(progress.CurrentStepFailed);

                // The grab behaviour destroyed in select mode leaves none of its handlers on the gestures.
                GuidesGrabBehaviour grab = GuidesGrabBehaviour.Instance;
                UnityEngine.Object.Destroy(grab);
                PlayerLoop.RunFrame();
                foreach (string e in new[] { "PointerTriggerPressed", "PointerTriggerReleased", "GripFollowButtonDown", "GripFollowButtonUp" })
                {
                    var handlers = (Delegate)typeof(GestureManagerDesktop).GetField(e, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(BaseGestureManager.Instance);
                    Assert.DoesNotContain(grab, handlers?.GetInvocationList().Select(d => d.Target) ?? new object[0]);
                }
            }
        }

        /// <summary>A part let go away from its ghost stays where it is; a wrong tool is refused and counts as a failure of the step.</summary>
        [Fact]
        public void G4_MissedGhostAndWrongTool()
        {
            using (var scene = new GuideSceneTests())
            {
                ProgressTracker progress = OperatorStep(scene, out GuideAssemblyNode part, out ToolActivator point);
                GuidesGhost ghost = part.TargetGhost;

                // Carried away from the ghost: no snap, the ghost still waits.
                Vector3 start = part.ActiveTransform.position;
                Vector3 away = start - ghost.ActiveTransform.position;
                Carry(part, away);
                Assert.True(Vector3.Distance(start + away, part.ActiveTransform.position) < 0.001f);
                Assert.False(part.FinalPositionReached);
                Assert.True(ghost.IsCurrentlyActive);
                Assert.Equal(0, progress.GhostsHitThisStep);

                // Pliers on the screwdriver point: no tool is taken, the point stays unused and the step is failed.
                OperatorToolPanel.Instance.ShowPanel(point);
                SceneWiring.Get<UnityEngine.UI.Button>(OperatorToolPanel.Instance, "_pliersButton").onClick.Invoke();
                PlayerLoop.RunFrames(120);
                Assert.False(Toolbox.Instance.ToolEquipped);
                Assert.False(point.HasBeenActivated);
                Assert.True(progress.CurrentStepFailed);

                progress.CheckStepComplete();
                Assert.False(progress.StepComplete);
            }
        }
    }
}
