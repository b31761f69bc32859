/*
 * Tests the measuring tool with a point-to-point ruler prefab assembled by hand from plain
 * GameObjects. The prefab is given to a MeasurementBehaviour in a minimal desktop scene with
 * camera, gaze, gestures and ruler display. Two tests act as a viewer in a collaborative session:
 * they feed rulers in through MeasurementPointToPoint, with an id and two world points, and read
 * the label after a frame or two. The third test creates a ruler by raising the gesture manager's
 * trigger events while the pointer aims at a box. Dispose restores the shared unit setting and
 * operation mode these tests change.
 */
using System.Collections.Generic;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.XR;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;
using XRServer;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>P4: a point-to-point ruler is built from its prefab, labelled with its length in the chosen units, and removed.</summary>
    public class MeasureTests : RootScene, System.IDisposable
    {
        /// <summary>
        /// Units are a static setting that P4_Measure switches to inches, and wiring
        /// MultiUserManager leaves the application in Collaborative mode; both are put back so
        /// later tests start from millimetres and Configuration.
        /// </summary>
        public new void Dispose()
        {
            ProductionLayoutConfiguration.DimensionUnits = ProductionLayoutConfiguration.UnitType.Millimeters;
            base.Dispose();
            ApplicationManager.Instance.OperationMode = OperationMode.Configuration;
        }

        private static RulerEnd End(string name, Transform ruler)
        {
            var node = new GameObject(name);
            // The node stays inactive while its fields are set, so RulerEnd's Awake and OnEnable
            // run only on activation, after its attachment point and collider are in place.
            node.SetActive(false);
            node.transform.SetParent(ruler, false);
            var point = new GameObject("AttachmentPoint");
            point.transform.SetParent(node.transform, false);
            point.AddComponent<RulerAttachPoint>();
            RulerEnd end = node.AddComponent<RulerEnd>();
            SetSerialized(end, "_attachmentPoint", point.transform);
            SetSerialized(end, "_collider", node.AddComponent<SphereCollider>());
            node.SetActive(true);
            return end;
        }

        /// <summary>The point-to-point ruler prefab, kept under an inactive holder as an asset is kept out of the scene.</summary>
        private static RulerLine RulerPrefab()
        {
            // The holder is inactive so none of the prefab's components wake, as with an asset
            // outside the scene.
            var assets = new GameObject("Assets");
            assets.SetActive(false);
            var root = new GameObject("PointsRuler");
            root.transform.SetParent(assets.transform, false);
            var lineRoot = new GameObject("LineRoot");
            lineRoot.transform.SetParent(root.transform, false);
            GameObject line = GameObject.CreatePrimitive(PrimitiveType.Cube);
            line.transform.SetParent(lineRoot.transform, false);
            DraggableAnnotationHandler label = SceneWiring.Create<DraggableAnnotationHandler>("Label");
            label.transform.SetParent(root.transform, false);
            var text = new GameObject("Text").AddComponent<TextMeshProUGUI>();
            text.transform.SetParent(label.transform, false);
            var background = new GameObject("Background").AddComponent<Image>();
            background.transform.SetParent(label.transform, false);

            RulerLine ruler = root.AddComponent<RulerLine>();
            SetSerialized(ruler, "_rulerLine", line.transform);
            SetSerialized(ruler, "_rulerLineStartNode", End("Start", root.transform));
            SetSerialized(ruler, "_rulerLineEndNode", End("End", root.transform));
            SetSerialized(ruler, "rulerText", text);
            SetSerialized(ruler, "_labelBackgroundImage", background);
            // Only the cube's renderer is listed as the main line; the label's annotation line
            // list is left empty.
            SetSerialized(ruler, "_mainRulerLineRenderers", new List<Renderer> { line.GetComponent<Renderer>() });
            SetSerialized(ruler, "_labelAnnotationLineRenderers", new List<Renderer>());
            SetSerialized(ruler, "_draggableAnnotationHandler", label);
            return ruler;
        }

        private static MeasurementBehaviour CreateScene(out GestureManagerDesktop gestures)
        {
            // Tagged MainCamera so Camera.main finds it; the same camera is set as the current
            // view camera and given to the gaze manager.
            var camera = new GameObject("FPSCamera") { tag = "MainCamera" }.AddComponent<Camera>();
            ApplicationManager.Instance.CurrentViewCamera = camera;
            Create<GazeManagerDesktop>("Gaze", "_fpsCamera", camera);
            new GameObject("Navigation").AddComponent<NavigationBehaviourDesktop>();
            gestures = new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
            new GameObject("PlayerManager").AddComponent<PlayerManager>();
            Create<RulerDisplayManager>("RulerDisplay");
            var vertexSnap = new GameObject("VertexSnap");
            vertexSnap.AddComponent<LineRenderer>();
            // Create takes field name and value pairs, so the measurement gets the ruler prefab,
            // both indicators and the two material templates through its serialized fields.
            return Create<MeasurementBehaviour>("Measurement",
                "PointsRulerPrefab", RulerPrefab(),
                "axisIndicator", new GameObject("AxisIndicator"),
                "vertexSnapIndicator", vertexSnap,
                "_mainRulerLineMaterialTemplate", new Material((Shader)null) { name = "RulerLine" },
                "_labelOffsetLineMaterialTemplate", new Material((Shader)null) { name = "LabelOffset" });
        }

        /// <summary>
        /// Builds the two-point array MeasurementPointToPoint takes: start first, then end, each
        /// position in VectorValue.
        /// </summary>
        private static StringVector3Struct[] Points(Vector3 start, Vector3 end)
        {
            return new[] { new StringVector3Struct { StringValue = "", VectorValue = start }, new StringVector3Struct { StringValue = "", VectorValue = end } };
        }

        [Fact]
        public void P4_Measure()
        {
            // A viewer in a collaborative session: rulers arrive from the presenter.
            CoreUIScene.Scene(out _);
            // Wiring MultiUserManager puts the application in Collaborative mode, as the assertion
            // after the first frame confirms.
            CoreUIScene.Wired<MultiUserManager>("MultiUser", 3);
            MeasurementBehaviour measurement = CreateScene(out _);
            PlayerLoop.RunFrame();
            Assert.Equal(OperationMode.Collaborative, ApplicationManager.Instance.OperationMode);

            // The presenter's ruler arrives with both ends in world space; the label shows its length.
            measurement.MeasurementPointToPoint(4, Points(new Vector3(1f, 0f, 0f), new Vector3(1f, 0.3f, 0.4f)));
            RulerLine ruler = measurement.GetComponentInChildren<RulerLine>();
            Assert.NotNull(ruler);
            PlayerLoop.RunFrames(2);
            TextMeshProUGUI label = SceneWiring.Get<TextMeshProUGUI>(ruler, "rulerText");
            Assert.Equal("500mm", label.text);
            Assert.Equal(new Vector3(1f, 0.15f, 0.2f), ruler.transform.position);
            // A ruler received from another user uses the host's main material.
            Assert.Equal(measurement.HostMainMat, ruler.GetComponentInChildren<MeshRenderer>().sharedMaterial);

            // The units toggle relabels the ruler in inches.
            measurement.MeasureUnits(true);
            PlayerLoop.RunFrame();
            // 500 mm / 25.4 = 19.685039… inches, shown to three decimals.
            Assert.Equal("19.685in", label.text);

            // An update moves the same ruler; both ends at zero remove it.
            measurement.MeasurementPointToPoint(4, Points(Vector3.zero, new Vector3(0f, 0f, 2f)));
            Assert.Single(measurement.GetComponentsInChildren<RulerLine>());
            measurement.MeasurementPointToPoint(4, Points(Vector3.zero, Vector3.zero));
            // A frame is run because Unity's Destroy takes effect only at the end of the frame.
            PlayerLoop.RunFrame();
            Assert.Null(measurement.GetComponentInChildren<RulerLine>());
        }

        [Fact]
        public void P4_MeasureInWholeUnits()
        {
            CoreUIScene.Scene(out _);
            CoreUIScene.Wired<MultiUserManager>("MultiUser", 3);
            MeasurementBehaviour measurement = CreateScene(out _);
            // The scene shows lengths without decimals.
            SetSerialized(RulerDisplayManager.Instance, "m_decimalPlaces", 0);
            PlayerLoop.RunFrame();

            measurement.MeasurementPointToPoint(4, Points(new Vector3(1f, 0f, 0f), new Vector3(1f, 0.3f, 0.4f)));
            PlayerLoop.RunFrames(2);
            Assert.Equal("500mm", SceneWiring.Get<TextMeshProUGUI>(measurement.GetComponentInChildren<RulerLine>(), "rulerText").text);
        }

        [Fact]
        public void P4_RulerBetweenTwoPointsClicked()
        {
            MeasurementBehaviour measurement = CreateScene(out GestureManagerDesktop gestures);
            // Rulers attach to the default layer, taken for the model's; a box on it stands ahead, its front face at z = 1.5 m.
            SetSerialized(measurement, "measureCompatibleLayers", (LayerMask)1);
            SetSerialized(measurement, "_CADModelLayer", (LayerMask)1);
            // A unit cube centred at z = 2 has its front face at z = 1.5, and CreatePrimitive
            // gives it a BoxCollider for the pointer to hit.
            GameObject.CreatePrimitive(PrimitiveType.Cube).transform.position = new Vector3(0f, 0f, 2f);
            Transform pointer = BaseGazeManager.Instance.FPSPointerManagerTransform;
            // Aimed at a point behind, away from the box, so the first press and release hit
            // nothing.
            pointer.LookAt(Vector3.back);
            PlayerLoop.RunFrame();

            // Point-to-point mode listens to the trigger; with nothing under the pointer no ruler is started.
            measurement.MeasurePoint(true);
            Assert.True(measurement.MeasurementCreationActive);
            Raise(gestures, "PointerTriggerPressed");
            Raise(gestures, "PointerTriggerReleased");
            PlayerLoop.RunFrame();
            Assert.Null(measurement.GetComponentInChildren<RulerLine>());

            // The trigger held on one point of the face and let go on another: the ruler spans the two.
            pointer.LookAt(new Vector3(0f, 0f, 1.5f));
            PlayerLoop.RunFrame();
            Raise(gestures, "PointerTriggerPressed");
            pointer.LookAt(new Vector3(0.3f, 0.4f, 1.5f));
            PlayerLoop.RunFrames(2);
            RulerLine ruler = measurement.GetComponentInChildren<RulerLine>();
            // Another user's ruler arriving meanwhile is shown beside it and leaves this one in the user's hand.
            measurement.MeasurementPointToPoint(9, Points(new Vector3(1f, 0f, 0f), new Vector3(1f, 0.3f, 0.4f)));
            Assert.Equal(2, measurement.GetComponentsInChildren<RulerLine>().Length);
            Raise(gestures, "PointerTriggerReleased");
            PlayerLoop.RunFrame();
            Assert.Equal("500mm", SceneWiring.Get<TextMeshProUGUI>(ruler, "rulerText").text);
            // Once let go, its end stays put while the pointer moves on.
            pointer.LookAt(new Vector3(0f, 0.4f, 1.5f));
            PlayerLoop.RunFrames(2);
            Assert.Equal("500mm", SceneWiring.Get<TextMeshProUGUI>(ruler, "rulerText").text);
            measurement.MeasurePoint(false);
            Assert.False(measurement.MeasurementCreationActive);
        }
    }
}
