using System.Linq;
using System.Reflection;
using Solrelia.ModelManipulation;
using Solrelia.PathAnalysis;
using Tallafen.ProductionLayout;
using Tallafen.ProductionLayout.ComponentManipulationAnalysis;
using Tests.Root;
using Tests.XR;
using TMPro;
using UnityEngine;
using XR.General;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>
    /// P7: component manipulation analysis enters its mode only through the time-and-motion licence
    /// check, which the licence service refuses; behind the check, the user picks a component, sets
    /// its start position and moves it back onto its ghost, which completes the analysis.
    /// </summary>
    public class TimeAndMotionLicenceTests : RootScene
    {
        [Fact]
        public void P7_ComponentManipulationAnalysis()
        {
            using (var scene = new LayoutSceneTests())
            {
                // The application builds its time-and-motion licence singleton once, on its licensing manager.
                typeof(TimeAndMotionLicenseManager).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic)
                    .SetValue(null, System.Activator.CreateInstance(typeof(TimeAndMotionLicenseManager), true));
                scene.OpenLayout();
                LayoutSceneTests.RunUntil(() => scene.Layouts.HasLayoutLoaded && BaseComponentManager.Instance.GetComponentForInstance(1) != null);
                // The player and the ghost material, and the layout's path-analysis and CMA managers, woken as the layout behaviour wakes them.
                CoreUIScene.Wired<PlayerManager>("PlayerManager", 1);
                CoreUIScene.Wired<GlobalMaterialsManager>("GlobalMaterials", 0, "_ghostCloneMaterial", new Material(Shader.Find("Standard")) { name = "Ghost" });
                PathAnalysisManager paths = CoreUIScene.Wired<PathAnalysisManager>("PathAnalysis", 6);
                var cma = CoreUIScene.Wired<ComponentManipulationAnalysisManager>("CMA", 0);
                // The manipulation box's sectioning box has its six sides, as the prefab holds them.
                foreach (SectionBoxUpdater sectioning in ManipulationManager.Instance.GetComponentsInChildren<SectionBoxUpdater>(true))
                {
                    foreach (string field in new[] { "_sectioningBoxSides", "_sectioningBoxSideOrigins" })
                    {
                        SceneWiring.Set(sectioning, field, Enumerable.Range(0, 6).Select(i => new GameObject(field + i).transform).ToArray());
                    }
                }
                paths.EnsureInstance();
                cma.EnsureInstance();
                paths.Initialise();
                cma.Initialise();

                // TryEnterCMAMode, as the path-analysis panel's button calls it: the licence service refuses, so CMA mode stays off.
                var menuError = (Component)InteractionMenuManager.Instance.ErrorDisplayInterface;
                TMP_Text title = SceneWiring.Get<TMP_Text>(menuError, "_titleText");
                cma.TryEnterCMAMode();
                LayoutSceneTests.RunUntil(() => title.text == "Time and Motion License");
                Assert.True(menuError.gameObject.activeInHierarchy);
                Assert.False(cma.InCMAMode);
                Assert.False(TimeAndMotionLicenseManager.Instance.HasCheckedOutTimeAndMotionLicense);
                Assert.Equal(CMAState.NotInCMAMode, cma.CurrentCMAState);

                // Behind the check: the step it runs on a granted licence opens CMA mode and its page.
                typeof(ComponentManipulationAnalysisManager).GetMethod("EnterCMAMode", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cma, null);
                Assert.True(cma.InCMAMode);
                Assert.True(paths.CMAModeActive);
                PathAnalysisCMAModeInterface page = paths.Panel.CMAPage;
                Assert.True(page.gameObject.activeSelf);

                // The select toggle, then a click on the first component makes it the analysis target.
                page.OnSelectComponentToggleValueChanged(true);
                Assert.Equal(CMAState.SelectComponent, cma.CurrentCMAState);
                ComponentInstance component = BaseComponentManager.Instance.GetComponentForInstance(1);
                int layer = LayerMask.NameToLayer("CADModel");
                CoreUIScene.LookAt(component.GetComponentsInChildren<Transform>().First(t => t.gameObject.layer == layer).gameObject);
                Raise(BaseGestureManager.Instance, "PointerTriggerPressed");
                AnalysisTargetComponent target = Assert.Single(cma.CurrentAnalysisTargets);
                Assert.Same(component, target.LinkedComponent);

                // The user confirms the selection, drags the component away to its start and confirms it.
                page.OnConfirmComponentSelectionButtonPressed();
                Assert.Equal(CMAState.SetStartPosition, cma.CurrentCMAState);
                Vector3 end = component.transform.position;
                component.SetTracking(true);
                component.transform.position = end + new Vector3(3f, 0f, 0f);
                component.SetTracking(false);
                Assert.False(target.IsAtEndPositionAndRotation);
                page.OnConfirmComponentStartPositionButtonPressed();
                Assert.Equal(CMAState.ReadyToMoveToEnd, cma.CurrentCMAState);

                // Moving it back onto its ghost snaps it to the end pose and completes the analysis.
                component.SetTracking(true);
                Assert.Equal(CMAState.ManipulatingComponent, cma.CurrentCMAState);
                component.transform.position = end + new Vector3(0.05f, 0f, 0f);
                component.SetTracking(false);
                LayoutSceneTests.RunUntil(() => cma.CurrentCMAState == CMAState.ManipulationSuccessfullyComplete);
                Assert.Equal(end, component.transform.position);
                Assert.True(SceneWiring.Get<GameObject>(page, "_manipulationCompletePage").activeSelf);

                // CMA mode keeps undo off until it is left; the next test gets undo back as leaving it restores it.
                paths.SetUndoManagerAvailable(true);
                UndoManager.Instance.SetIsIgnoringMoveActions(false);
            }
        }
    }
}
