using System.Threading.Tasks;
using Tests.Root;
using UnityEngine;
using XR.CADModel;
using XR.General;
using XR.Utils;
using Xunit;

namespace Tests.XR
{
    /// <summary>V2: the loaded model turned to standard views and scaled by its view model; the axes gizmo and world cursor.</summary>
    public class MoveRotateScaleTests : RootScene
    {
        /// <summary>The sectioning box the model's view model keeps in step: a box and its six sides, each with an origin.</summary>
        private static SectionBoxUpdater Sectioning()
        {
            var sides = new Transform[6];
            var origins = new Transform[6];
            for (int i = 0; i < 6; i++)
            {
                sides[i] = new GameObject("Side" + i).transform;
                origins[i] = new GameObject("Origin" + i).transform;
            }
            return Create<SectionBoxUpdater>("Sectioning", "_sectioningBox", new GameObject("SectioningBox").transform,
                "_sectioningBoxSides", sides, "_sectioningBoxSideOrigins", origins);
        }

        [Fact]
        public async Task V2_MoveRotateScaleGizmo()
        {
            var loaded = await ViewerModel.LoadAsync();
            using ViewerModel model = loaded.Model;
            Camera camera = new GameObject("FPSCamera") { tag = "MainCamera" }.AddComponent<Camera>();
            Create<GazeManagerDesktop>("Gaze", "_fpsCamera", camera);
            new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
            MetaDataTests.Panel(out _, out _);
            ApplicationManager.Instance.SetCurrentBaseCADFile(model.File);
            try
            {

                // The scene's model object holds the loaded container; its view model shows it reset.
                var modelObject = new GameObject("CADModel");
                modelObject.SetActive(false);
                modelObject.AddComponent<PositionModelBehaviour>();
                CADModelViewModel view = modelObject.AddComponent<CADModelViewModel>();
                SetSerialized(view, "modelFrame", new GameObject("ModelFrame"));
                SetSerialized(view, "_sectionBoxUpdater", Sectioning());
                modelObject.SetActive(true);
                loaded.Result.ModelContainer.SetParent(modelObject.transform, false);
                PlayerLoop.RunFrame();
                view.ShowModel();
                Assert.Equal(Quaternion.identity, modelObject.transform.localRotation);

                // A standard view turns the model there over a few frames; asking again for it does nothing.
                Assert.True(view.SetView(ViewDirection.Right));
                PlayerLoop.RunFrames(60);
                Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f), modelObject.transform.rotation) < 0.1f);
                Assert.False(view.SetView(ViewDirection.Right));
                view.ResetOrientation();
                Assert.Equal(Quaternion.identity, modelObject.transform.localRotation);

                // The rotate toggle turns the model by the pointer's movement: with the pointer still, not at all.
                camera.transform.position = new Vector3(0f, 1.6f, 0f);
                PlayerLoop.RunFrame();
                GestureManagerDesktop.Instance.ToggleRotateGesture(true);
                PlayerLoop.RunFrames(10);
                GestureManagerDesktop.Instance.ToggleRotateGesture(false);
                Assert.Equal(Quaternion.identity, modelObject.transform.localRotation);

                // Scaling runs for a second and reports the new scale; reset scale goes back to 1, and again to the last scale.
                float reported = 0f;
                view.OnScaleChanged += s => reported = s;
                view.TransitionToScale(2f);
                PlayerLoop.RunFrames(70);
                Assert.Equal(2f, modelObject.transform.localScale.x, 3);
                Assert.Equal(2f, reported, 3);
                view.ResetScale();
                PlayerLoop.RunFrames(70);
                Assert.Equal(1f, modelObject.transform.localScale.x, 3);
                view.ResetScale();
                PlayerLoop.RunFrames(70);
                Assert.Equal(2f, modelObject.transform.localScale.x, 3);

                // The axes gizmo goes onto a part, level with the world or turned with the part.
                Transform plate = loaded.Result.CentredRoot.Find("Plate_1");
                plate.rotation = Quaternion.Euler(0f, 30f, 0f);
                var axesObject = new GameObject("Axes");
                axesObject.SetActive(false);
                AxesController axes = axesObject.AddComponent<AxesController>();
                Transform gizmo = new GameObject("Gizmo").transform;
                SetSerialized(axes, "_axesTransform", gizmo);
                axesObject.SetActive(true);
                axes.ShowOnTransform(plate);
                Assert.Equal(plate.position, gizmo.position);
                Assert.Equal(Quaternion.identity, gizmo.rotation);
                axes.ShowOnTransform(plate, true);
                Assert.True(Quaternion.Angle(plate.rotation, gizmo.rotation) < 0.1f);

                // Grabbing a rotate handle with the pointer still leaves the part as it was, in either mode.
                AxesBehaviour handles = axesObject.GetComponent<AxesBehaviour>();
                foreach (bool local in new[] { true, false })
                {
                    axes.ShowOnTransform(plate, local);
                    handles.OnAxisClick(AxisType.RotateY, true);
                    handles.OnAxisClick(AxisType.RotateY, false);
                    PlayerLoop.RunFrame();
                    Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 30f, 0f), plate.rotation) < 0.1f);
                }

                // The world cursor registers itself and follows the gaze; looking at nothing shows the view cursor.
                var hologramCursor = new GameObject("HologramCursor");
                var viewCursor = new GameObject("ViewCursor");
                WorldCursor cursor = Create<WorldCursor>("WorldCursor", "hologramCursor", hologramCursor, "viewCursor", viewCursor);
                Assert.Same(cursor.transform, ApplicationManager.Instance.WorldCursor);
                PlayerLoop.RunFrame();
                Assert.True(viewCursor.activeSelf);
                Assert.False(hologramCursor.activeSelf);
                Assert.Equal(BaseGazeManager.Instance.Position, cursor.transform.position);
            }
            finally
            {
                ApplicationManager.Instance.SetCurrentBaseCADFile(null);
            }
        }
    }
}
