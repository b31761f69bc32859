using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Ionic.Zip;
using Tallafen.Guides;
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.Tether;
using Tallafen.Guides.UI;
using Solrelia.ModelManipulation;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.XR;
using UnityEngine;
using XR.External;
using XR.General;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>
    /// G1, G2, G7 and G10 from their start classes: the guides scene opened on the web-service stand-in's
    /// guide, started and switched between modes, given a playback view, saved from the quit panel as a
    /// new guide, and that new guide opened again.
    /// </summary>
    public class GuideSceneTests : XRTestServer, IDisposable
    {
        internal const string DEMO_GUIDE = "9e8d7c6b-5a49-4382-b1a0-f9e8d7c6b5a4";

        private readonly GuidesManager _guides;
        private readonly GuidesUIRE _ui;

        /// <summary>The guides scene as it opens over a production layout: its managers and UI.</summary>
        public GuideSceneTests()
        {
            // Awaits resume on the engine's loop, as in the player: its context replaces the test runner's.
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            var cache = new FileCacheManager(Path.Combine(Data, "cache"));
            cache.ChangeServerCache(Guid.NewGuid(), "test");
            Directory.CreateDirectory(cache.CachePath);
            Managers.Add<FileCacheManager>(cache);

            CoreUIScene.Menu();
            ComponentManager components = Create<ComponentManager>("Components", "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            // The layout's models sit under the component manager's first child.
            new GameObject("LayoutModels").transform.SetParent(components.transform, false);
            // The layout scene under the guide: its grab behaviour is taken away while a guide runs.
            var grab = new GameObject("Grab");
            grab.SetActive(false);
            Create<LayoutBehaviour>("Layout", 0, "grabBehaviour", grab.AddComponent<GrabBehaviour>());
            var player = new GameObject("Player");
            player.SetActive(false);
            player.AddComponent<SolreliaDesktop.InteractionSystem.Player>();
            RootScene.SetSerialized(player.AddComponent<DesktopInputModule>(), "_mouseLook", new MouseLook());
            player.SetActive(true);
            new GameObject("Crosshair").AddComponent<CrosshairBehaviour>();
            new GameObject("PlayerManager").AddComponent<PlayerManager>();
            Create<TetherSphere>("Tether");
            Create<AuthorMenuManager>("AuthorMenu");
            Create<GuideSnapCommentManager>("SnapComments");
            // The layout's manager, authored on no experience, which loads the guide's models.
            ExperienceData.Experience = null;
            Create<ProductStructurePanel>("ProductStructure");
            Create<Solrelia.SwapMaterial.SwapMaterialManager>("SwapMaterial", 1);
            Create<PositionDebug>("PositionDebug");
            Create<ProductionLayoutManager>("ProductionLayout", 1);
            _guides = Create<GuidesManager>("Guides", 0, "_objectsToKeep", new List<GameObject>());
            Create<GuideModelsManager>("Models", "_guidesManager", _guides);
            Create<GuideMediaManager>("Media", "_guidesManager", _guides);
            Tests.SolreliaJobs.MinimapTests.CreateMinimap(out Solrelia.Minimap.MinimapManager _, out Camera _);
            ManipulationManager manipulation = Create<ManipulationManager>("Manipulation", "_boxMoveMaterial", new Material((Shader)null) { name = "Move" });
            // The manipulation box's sectioning box has its six sides.
            foreach (SectionBoxUpdater sectioning in manipulation.GetComponentsInChildren<SectionBoxUpdater>(true))
            {
                foreach (string field in new[] { "_sectioningBoxSides", "_sectioningBoxSideOrigins" })
                {
                    var sides = new Transform[6];
                    for (int i = 0; i < sides.Length; i++) sides[i] = new GameObject(field + i).transform;
                    SceneWiring.Set(sectioning, field, sides);
                }
            }
            Create<Tallafen.Guides.AutoPlayback.AutoPlaybackManager>("AutoPlayback");
            Create<GuidesGrabBehaviour>("GuidesGrab", 0);
            AuthorMenuInfoPanel authorInfo = Create<AuthorMenuInfoPanel>("AuthorMenuInfo");
            EmptyLists(authorInfo.gameObject);
            // The ghost row is a prefab, not a scene object: it never wakes.
            foreach (GhostArea area in authorInfo.GetComponentsInChildren<GhostArea>(true))
            {
                GhostRowUI wired = SceneWiring.Get<GhostRowUI>(area, "_ghostRowPrefab");
                if (wired != null) UnityEngine.Object.DestroyImmediate(wired.gameObject);
                var prefab = new GameObject("GhostRow", typeof(RectTransform));
                prefab.SetActive(false);
                SceneWiring.Set(area, "_ghostRowPrefab", prefab.AddComponent<GhostRowUI>());
            }
            _ui = Create<GuidesUIRE>("GuidesUI", "_mainInterfaceElements", new List<Transform>());
            EmptyLists(_ui.gameObject);
            // The panels' toggles are drawn by an image beside them.
            foreach (UnityEngine.UI.Toggle toggle in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Toggle>(true))
            {
                if (toggle.image == null) toggle.image = toggle.gameObject.AddComponent<UnityEngine.UI.Image>();
            }
            GroupsPanel[] groups = UnityEngine.Object.FindObjectsOfType<GroupsPanel>(true);
            Create<NodeGroupManager>("NodeGroups", 0, "_groupsPanelVM", groups.Length > 0 ? groups[0] : null);
            // The step panel's previous-step button is a button behaviour too.
            SceneWiring.Get<UnityEngine.UI.Button>(GuidesUI.StepPanel, "_previousStepButton").gameObject.AddComponent<ButtonBehaviour>();
            PlayerLoop.RunFrame();
        }

        /// <summary>The web service stops off the engine's loop, whose context no longer runs.</summary>
        public new void Dispose()
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            base.Dispose();
        }

        /// <summary>The engine never leaves a serialized array or list null: an unset one is empty.</summary>
        internal static void EmptyLists(GameObject root)
        {
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                for (Type t = behaviour.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (System.Reflection.FieldInfo f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        bool serialized = f.IsPublic || f.GetCustomAttributes(typeof(SerializeField), false).Length > 0;
                        if (!serialized || f.GetValue(behaviour) != null) continue;
                        if (f.FieldType.IsArray) f.SetValue(behaviour, Array.CreateInstance(f.FieldType.GetElementType(), 0));
                        else if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(behaviour, Activator.CreateInstance(f.FieldType));
                    }
                }
            }
        }

        /// <summary>
        /// The materials ghosts are drawn with: the graphics settings' transparent model material, and the
        /// scene's ghost clone and trail materials pulsing along the given curve.
        /// </summary>
        internal static void GhostMaterials(AnimationCurve pulse)
        {
            Func<Solrelia.GraphicsSettings.GraphicsSettingsPreset> preset = ScriptableObject.CreateInstance<Solrelia.GraphicsSettings.GraphicsSettingsPreset>;
            var materials = ScriptableObject.CreateInstance<Solrelia.GraphicsSettings.ModelMaterials>();
            materials.TransparentMaterial = new Material(Shader.Find("Standard")) { name = "Transparent" };
            Create<Solrelia.GraphicsSettings.GraphicsSettingsManager>("GraphicsSettings", 2, "_modelMaterials", materials,
                "_lowPreset", preset(), "_mediumPreset", preset(), "_highPreset", preset(), "_customPreset", preset());
            Func<string, Material> material = name => new Material(Shader.Find("Standard")) { name = name };
            Create<GlobalMaterialsManager>("GlobalMaterials", 0, "_ghostCloneMaterial", material("clone"),
                "_ghostTrailMat", material("trail"), "_ghostTrailMat2", material("trail2"), "HiddenMat", material("hidden")).PulseCurve = pulse;
        }

        private static T Create<T>(string name, params object[] fields) where T : Component => CoreUIScene.Wired<T>(name, fields);

        private static T Create<T>(string name, int depth, params object[] fields) where T : Component => CoreUIScene.Wired<T>(name, depth, fields);

        /// <summary>The guide's entry as the server lists it.</summary>
        internal Guide Listed(string id)
        {
            using (var stream = File.OpenRead(Path.Combine(Data, "service", "guides", id + ".xml")))
            {
                return (Guide)new XmlSerializer(typeof(Guide)).Deserialize(stream);
            }
        }

        /// <summary>Opens the guide as the guide listing does, and runs frames until it is read.</summary>
        internal void Open(Guide guide)
        {
            // The test runner sets its own context for each test: awaits resume on the engine's loop instead.
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            PlayerLoop.RunFrame();
            bool read = false;
            _guides.OnGuideReadSuccessful += () => read = true;
            _guides.LoadGuide(guide);
            Assert.True(PlayerLoop.RunUntil(() => { System.Threading.Thread.Sleep(2); return read; }, 3000), "the guide was not read");
        }

        [Fact]
        public void G1_OpenGuide()
        {
            Open(Listed(DEMO_GUIDE));

            GuideDataManager data = _guides.DataManager;
            Assert.Equal("Fit the plate", data.GuideName);
            Assert.Equal(80, data.PassRate);
            Guid step = Assert.Single(data.Steps);
            Assert.Equal("Place the plate on the bench", data.GetStepDescription(step));
            Assert.Equal(step, StepTracker.Instance.CurrentStep);
            Assert.NotNull(_guides.ProgressTracker);
            Assert.True(GuideMediaManager.Instance.GuideMediaLoaded);
            // The start panel is shown, ready for the user to start the guide.
            Assert.True(GuidesUI.GuideStartPanel.isActiveAndEnabled);
        }

        /// <summary>The server's demo guide rewritten: each text in its guide.xml replaced, as an author's save would change it.</summary>
        internal void EditServerGuide(string text, string replacement)
        {
            using (ZipFile zip = ZipFile.Read(Path.Combine(Data, "service", "guides", DEMO_GUIDE + ".tallafen")))
            {
                string xml;
                using (var reader = new StreamReader(zip["guide.xml"].OpenReader())) xml = reader.ReadToEnd();
                zip.UpdateEntry("guide.xml", xml.Replace(text, replacement));
                zip.Save();
            }
        }

        /// <summary>G1 with a model no longer on the server: its animated model is reported, and the guide opens once the error is closed.</summary>
        [Fact]
        public void G1_OpenGuideWithMissingAnimatedModel()
        {
            EditServerGuide("<Models />", "<Models><Model><Id>" + Guid.NewGuid() + "</Id><Name>Arm</Name>"
                + "<AnimatedModels><AnimatedModel><Name>Arm</Name></AnimatedModel></AnimatedModels></Model></Models>");
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            PlayerLoop.RunFrame();
            bool read = false;
            _guides.OnGuideReadSuccessful += () => read = true;
            _guides.LoadGuide(Listed(DEMO_GUIDE));

            // The start panel tells of the missing model; the user closes the message.
            TMPro.TextMeshProUGUI message = SceneWiring.Get<TMPro.TextMeshProUGUI>(GuidesUI.GuideStartPanel, "_errorMessage");
            RunUntil(() => message.text.Contains("'Arm'"));
            GuidesUI.GuideStartPanel.CloseErrorPanel();
            RunUntil(() => read);
            Assert.Empty(GuideModelsManager.Instance.LoadedObjects);
        }

        [Fact]
        public void G7_SaveGuideAsNew()
        {
            Open(Listed(DEMO_GUIDE));
            GuideDataManager data = _guides.DataManager;
            data.SetStepCritical(data.Steps[0], true);

            // The author's quit panel: save as new, which uploads the zip as a new guide in the folder.
            QuitGuidePanel quit = GuidesUI.QuitPanel;
            quit.ShowPanel();
            string[] before = Directory.GetFiles(Path.Combine(Data, "service", "guides"), "*.xml");
            quit.SaveAsNewClicked();
            RunUntil(() => !_guides.SaveInProgress && !quit.gameObject.activeSelf);

            Assert.StartsWith("Fit the plate_", _guides.LastSaveResult);
            string[] after = Directory.GetFiles(Path.Combine(Data, "service", "guides"), "*.xml");
            string newId = Path.GetFileNameWithoutExtension(Assert.Single(after, f => Array.IndexOf(before, f) < 0));
            using (ZipFile zip = ZipFile.Read(Path.Combine(Data, "service", "guides", newId + ".tallafen")))
            {
                Assert.True(zip.ContainsEntry("guide.xml"));
            }

            // The new guide opens in G1 with the author's change.
            Guide saved = Listed(newId);
            Assert.Equal(_guides.LastSaveResult, saved.Name);
            Open(saved);
            Assert.True(_guides.DataManager.StepIsCritical(_guides.DataManager.Steps[0]));
        }

        /// <summary>
        /// G7 with the web service unreachable: the upload gives no answer, the save ends with an error, and
        /// closing the error gives the author the panel's buttons back to retry or leave.
        /// </summary>
        [Fact]
        public void G7_SaveGuideFails()
        {
            Open(Listed(DEMO_GUIDE));
            _guides.SetCurrentMode(GuidesManager.Mode.Author);
            QuitGuidePanel quit = GuidesUI.QuitPanel;
            quit.ShowPanel();
            WebClientManager.Instance.SetEnabled(false);
            quit.SaveClicked();
            RunUntil(() => _guides.LastSaveResult != null);

            Assert.False(_guides.SaveInProgress);
            Assert.StartsWith("Error", _guides.LastSaveResult);

            ErrorPanelViewModel error = SceneWiring.Get<ErrorPanelViewModel>(quit, "_errorPanel");
            RunUntil(() => error.gameObject.activeInHierarchy);
            WebClientManager.Instance.SetEnabled(true);
            error.OnClose();
            Assert.True(quit.CanBeClosed);
            Assert.True(SceneWiring.Get<GameObject>(quit, "_saveButton").activeSelf);
            Assert.True(SceneWiring.Get<GameObject>(quit, "_exitWithoutSavingButton").activeSelf);
        }

        [Fact]
        public void G2_StartGuide()
        {
            Open(Listed(DEMO_GUIDE));

            // The start panel: the author mode at level 2 picked from its lists, then its start button.
            GuideStartPanel start = GuidesUI.GuideStartPanel;
            foreach (var (list, names, value) in new[] { ("_modeDropdown", typeof(GuidesManager.Mode), 1), ("_levelDropdown", typeof(GuideDifficulty), 2) })
            {
                var dropdown = SceneWiring.Get<TMPro.TMP_Dropdown>(start, list);
                dropdown.options = Enum.GetNames(names).Select(n => new TMPro.TMP_Dropdown.OptionData(n)).ToList();
                dropdown.value = value;
            }
            SceneWiring.Get<UnityEngine.UI.Button>(start, "_startButton").onClick.Invoke();
            PlayerLoop.RunFrames(3);
            Assert.True(_guides.IsAuthorMode);
            Assert.True(DifficultyManager.Instance.IsLevel2);
            Assert.False(SceneWiring.Get<GameObject>(GuidesUI.GuideStartPanel, "_panelObj").activeSelf);

            // Test mode from the author menu: the author's undo history is not kept.
            UndoManager.Instance.Add(new MoveAction(1, Vector3.zero, Quaternion.identity));
            Assert.True(UndoManager.Instance.CanUndo);
            _guides.SetCurrentMode(GuidesManager.Mode.AuthorTest);
            Assert.True(_guides.IsOperatorTestMode);
            Assert.False(UndoManager.Instance.CanUndo);
        }

        [Fact]
        public void G10_AutoPlaybackViewpoint()
        {
            Open(Listed(DEMO_GUIDE));
            var playback = Tallafen.Guides.AutoPlayback.AutoPlaybackManager.Instance;
            Assert.False(playback.PositionSetThisStep);
            Assert.False(playback.PlaybackAvailable);

            // The author saves the view for the only step: playback is available and the preview camera shows it.
            var position = new Vector3(1f, 1.6f, -2f);
            playback.SaveAutoPlaybackPosition(position, new Vector3(0f, 90f, 0f));
            Assert.True(playback.PositionSetThisStep);
            Assert.True(playback.PlaybackAvailable);
            Assert.Equal(position, _guides.DataManager.GetPlaybackPosition(StepTracker.Instance.CurrentStep));
            Camera preview = SceneWiring.Get<Camera>(playback, "_autoPlaybackCamera");
            Assert.Equal(position, preview.transform.position);
            Assert.Equal(90f, preview.transform.eulerAngles.y, 3);
            Assert.NotNull(preview.targetTexture);
        }
    }
}
