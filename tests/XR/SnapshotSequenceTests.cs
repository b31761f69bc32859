/*
 * Runs a snapshot-sequence experience end to end over the loaded plate model. A two-stage XML
 * package is registered as the current experience, and the panel, annotation manager and sequence
 * manager are built in code, with their serialized fields set by name. The test then steps Next,
 * Back and Home, checking visibility, materials, positions and annotations at each stage. A second
 * test registers a package with no snapshots and checks that closing the error panel removes the
 * view. The finally blocks restore the shared state that both tests change: the culture, the base
 * CAD file and the file cache.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Solrelia.InteractionMenu;
using Tests.Other;
using Tests.Root;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.Annotations;
using XR.CADLoad;
using XR.External;
using XR.FormattedText;
using XR.General;
using XR.SnapshotSequence;
using Xunit;

namespace Tests.XR
{
    /// <summary>V4: a snapshot sequence experience stepped through over the loaded model, with its annotations.</summary>
    public class SnapshotSequenceTests : OtherServerScene
    {
        /// <summary>
        /// The plate stage lists only instancePlate_1, and the test expects the cloud hidden there.
        /// The second stage recolours the plate with Kd written with a decimal point, and moves the
        /// cloud with an identity 4x4 orientation. Its annotation has no position, and the test
        /// expects its text in the details panel rather than as a label.
        /// </summary>
        private const string Snapshots =
            "<snapshots title=\"Assembly\" description=\"How the plate goes together\">"
            + "<snapshot name=\"Plate\" description=\"Place the plate\">"
            + "<display_instances><instance name=\"instancePlate_1\"/></display_instances>"
            + "<annotations><annotation text=\"Plate\" position=\"0,100,0\" Anchor=\"0,0,0\"/></annotations></snapshot>"
            + "<snapshot name=\"Points\" description=\"Add the points\">"
            + "<display_instances><instance name=\"instancePlate_1\" material=\"Red\" Kd=\"0.5 0 0\"/><instance name=\"instanceCloud_1\" translation=\"0,0,100\" orientation=\"1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1\"/></display_instances>"
            + "<annotations><annotation text=\"Points go last\"/></annotations></snapshot>"
            + "</snapshots>";

        private static ButtonBehaviour Button(string name)
        {
            // Button and CanvasGroup go on before ButtonBehaviour, so they are already on the
            // object when ButtonBehaviour is added.
            var go = new GameObject(name);
            go.AddComponent<Button>();
            go.AddComponent<CanvasGroup>();
            return go.AddComponent<ButtonBehaviour>();
        }

        /// <summary>The experience scene's annotation manager, with its annotation prefab (a text canvas and a leader line).</summary>
        private static AnnotationManager Annotations()
        {
            GameObject prefab = Prefab("Annotation");
            // Leader points are local, which is why the anchor check transforms GetPosition(0)
            // with TransformPoint.
            prefab.AddComponent<LineRenderer>().useWorldSpace = false;
            GameObject canvas = Prefab("Canvas", prefab.transform);
            canvas.AddComponent<RectTransform>();
            canvas.AddComponent<VerticalLayoutGroup>();
            AnnotationViewModel annotation = prefab.AddComponent<AnnotationViewModel>();
            RootScene.SetSerialized(annotation, "_canvasRT", canvas.GetComponent<RectTransform>());
            RootScene.SetSerialized(annotation, "_text", canvas.AddComponent<TextMeshProUGUI>());
            // The manager receives the AnnotationViewModel component as its prefab, not the
            // GameObject.
            return Create<AnnotationManager>("Annotations", "_annotationPrefab", annotation);
        }

        /// <summary>The experience scene's snapshot panel, its fields set as the scene holds them.</summary>
        private static SnapshotSequenceViewModel View(out TMP_Text stageTitle, out Transform details)
        {
            ButtonBehaviour showAll = Button("ShowAll");
            // The show-all control also carries a Toggle, which the test finds and wires by hand
            // later.
            showAll.gameObject.AddComponent<Toggle>();
            stageTitle = Add<TextMeshProUGUI>("StageTitle");
            details = new GameObject("Details").transform;
            // Formatted text is written under details, which the test searches for the stage's
            // free text.
            FormattedTextViewModel text = Create<FormattedTextViewModel>("Text", "_content", details,
                "_headerOnePrefab", Prefab("Header").AddComponent<TextMeshProUGUI>());
            return Create<SnapshotSequenceViewModel>("SnapshotPanel",
                "_title", Add<TextMeshProUGUI>("Title"), "_description", Add<TextMeshProUGUI>("Description"),
                "_stageTitle", stageTitle, "_stageThumbnail", Add<Image>("Thumbnail"),
                "_stageDescription", Add<TextMeshProUGUI>("StageDescription"),
                "_homeButton", Button("Home"), "_backButton", Button("Back"), "_nextButton", Button("Next"),
                "_annotationsToggle", Add<Toggle>("Annotations"), "_showAllButton", showAll,
                "_hideAllToggle", Add<Toggle>("HideAll"), "_slider", Add<Slider>("Slider"),
                "_inactivePanel", new GameObject("Inactive"), "_detailsPanel", new GameObject("DetailsPanel"),
                "_textVM", text, "_transparentMaterial", new Material((Shader)null));
        }

        [Fact]
        public async Task V4_SnapshotSequence()
        {
            var loaded = await ViewerModel.LoadAsync();
            using ViewerModel model = loaded.Model;
            FileCacheManager cache = ConnectedCache();
            // Saved so the finally block can undo the switch to de-DE.
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // The experience's content is looked up by this id, and its type string selects
                // the snapshot sequence.
                Guid id = AddExperience("snapshots.xml", Snapshots);
                ExperienceData.ModelId = PlateModel;
                ExperienceData.Experience = new Experience(id, "", "SnapshotSequence", DateTime.UtcNow, "package.tallafen");

                // Tagging it MainCamera makes it the camera that Camera.main returns.
                new GameObject("FPSCamera") { tag = "MainCamera" }.AddComponent<Camera>();
                MetaDataTests.Panel(out _, out _);
                ApplicationManager.Instance.SetCurrentBaseCADFile(model.File);
                MenuRowNavigation navigation = SceneWiring.Create<MenuRowNavigation>("Navigation");
                GameObject manipulationBox = SceneWiring.Get<GameObject>(navigation, "_manipulationBoxToggle");
                manipulationBox.AddComponent<Toggle>();
                manipulationBox.AddComponent<CanvasGroup>();
                // The toggle's components are added before Initialise runs over the navigation.
                manipulationBox.AddComponent<InteractionMenuToggle>();
                navigation.Initialise();
                AnnotationManager annotations = Annotations();
                SnapshotSequenceViewModel view = View(out TMP_Text stageTitle, out Transform details);
                // The manager is created last, once the view and the annotation manager already
                // exist.
                SnapshotSequenceManager manager = Create<SnapshotSequenceManager>("Snapshots",
                    "_snapshotSeqVM", view, "_progressPanelVM", Progress(), "_errorPanelVM", Error(out TMP_Text error));

                // The package is fetched and read in the background; the view opens on its home stage.
                RunUntil(() => stageTitle.text.Length > 0 || error.text.Length > 0);
                // An empty error text shows that the wait ended because the title was filled, not
                // because of a failure.
                Assert.Equal(string.Empty, error.text);
                PlayerLoop.RunFrames(5);
                // The home stage counts the stages, here 2, rather than naming one.
                Assert.Equal("This snapshot sequence has 2 stages.", stageTitle.text);
                // Back from the home stage has nowhere to go and returns false.
                Assert.False(manager.Back());
                Transform root = loaded.Result.CentredRoot;
                BaseLoadManager.Instance.SetModelLayers(root);
                GameObject plate = root.Find("Plate_1").gameObject, cloud = root.Find("Cloud_1").gameObject;
                MeshRenderer plateRenderer = plate.GetComponentInChildren<MeshRenderer>();
                // Kept so the stage 2 offset and the Home reset can be compared against it.
                Vector3 cloudHome = cloud.transform.localPosition;

                // Stage 1 shows the plate alone; its annotation stands above the floor, its leader line on the anchor point.
                Assert.True(manager.Next());
                PlayerLoop.RunFrames(5);
                Assert.Equal("Stage 1/2: Plate", stageTitle.text);
                Assert.True(plate.activeSelf);
                Assert.False(cloud.activeSelf);
                AnnotationViewModel label = root.GetComponentInChildren<AnnotationViewModel>();
                Assert.Equal("Plate", label.GetComponentInChildren<TMP_Text>().text);
                // Checked to 4 decimal places, since the height comes from scaled float
                // arithmetic.
                Assert.Equal(0.15f, label.transform.position.y, 4);
                LineRenderer leader = label.GetComponent<LineRenderer>();
                Assert.True(leader.enabled);
                // The anchor 0,0,0 is the model root's origin, so the leader's first point, in
                // world space, must lie within 1e-4 of root.position.
                Assert.True(Vector3.Distance(root.position, label.transform.TransformPoint(leader.GetPosition(0))) < 1e-4f);

                // Show-all at stage 1 shows the points too; the next stage turns it off and loads once.
                Toggle showAll = SceneWiring.Get<ButtonBehaviour>(view, "_showAllButton").GetComponent<Toggle>();
                // Added here because the Toggle is made in code without the scene's event wiring.
                showAll.onValueChanged.AddListener(view.OnShowAllToggle);
                // Setting isOn raises onValueChanged, which runs OnShowAllToggle.
                showAll.isOn = true;
                PlayerLoop.RunFrames(5);
                Assert.True(cloud.activeSelf);

                // Stage 2 colours the plate (its decimal point read on a comma locale too) and moves the points 100 mm (towards -z, the file being right-handed), keeping their identity orientation; its free text goes to the details.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                // If Kd were parsed with the current culture, "0.5" would not give a red of 0.5
                // under de-DE.
                Assert.True(manager.Next());
                PlayerLoop.RunFrames(5);
                Assert.Equal("Red", plateRenderer.sharedMaterial.name);
                Assert.Equal(0.5f, plateRenderer.sharedMaterial.color.r);
                Assert.True(cloud.activeSelf);
                Assert.Equal(cloudHome + new Vector3(0f, 0f, -0.1f), cloud.transform.localPosition);
                Assert.Equal("Points go last", details.GetComponentInChildren<TMP_Text>().text);
                // An annotation without a position produces no label in the model.
                Assert.Null(root.GetComponentInChildren<AnnotationViewModel>());
                // Next from the last stage returns false and changes nothing.
                Assert.False(manager.Next());

                // Back to stage 1, then home: the plate's own material back, everything shown in place, annotations cleared.
                Assert.True(manager.Back());
                PlayerLoop.RunFrames(5);
                Assert.NotEqual("Red", plateRenderer.sharedMaterial.name);
                // Show-all was turned off by moving to stage 2, so the cloud is hidden again on
                // returning to stage 1.
                Assert.False(cloud.activeSelf);
                Assert.True(manager.Home());
                PlayerLoop.RunFrames(5);
                Assert.True(cloud.activeSelf);
                // Home restores the exact recorded position, not one offset by stage 2.
                Assert.Equal(cloudHome, cloud.transform.localPosition);
                Assert.Null(root.GetComponentInChildren<AnnotationViewModel>());
                // Home while already home returns false.
                Assert.False(manager.Home());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                // The CAD file is cleared only when a metadata display exists to be updated.
                if (ApplicationManager.Instance.MetaDataDisplay != null)
                {
                    ApplicationManager.Instance.SetCurrentBaseCADFile(null);
                }
                // The cache is removed from the shared registry so later tests don't reuse it.
                Managers.Remove<FileCacheManager>(cache);
            }
        }

        [Fact]
        public void APackageWithoutSnapshotsShowsAnErrorThatClosesTheView()
        {
            FileCacheManager cache = ConnectedCache();
            try
            {
                // The package holds only an animation file, so no snapshot definition can be
                // found.
                Guid id = AddExperience("animation.xml", "<Framesets/>");
                ExperienceData.ModelId = PlateModel;
                ExperienceData.Experience = new Experience(id, "", "SnapshotSequence", DateTime.UtcNow, "package.tallafen");
                CoreInterface();
                SnapshotSequenceViewModel view = View(out _, out _);
                ErrorPanelViewModel errorPanel = Error(out TMP_Text error);
                Create<SnapshotSequenceManager>("Snapshots", "_snapshotSeqVM", view, "_progressPanelVM", Progress(), "_errorPanelVM", errorPanel);

                RunUntil(() => error.text.Length > 0);
                Assert.Equal("The experience definition data could not be found!", error.text);
                errorPanel.OnClose();
                // Closing the error panel deactivates the view at once.
                Assert.False(view.gameObject.activeSelf);
                PlayerLoop.RunFrame();
                // Destroy takes effect only after the frame, and Unity's == then reports the
                // destroyed view as null.
                Assert.True(view == null);
            }
            finally
            {
                Managers.Remove<FileCacheManager>(cache);
            }
        }
    }
}
