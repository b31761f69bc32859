using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Ionic.Zip;
using Tallafen.Guides;
using Tallafen.Guides.Tether;
using Tallafen.Guides.UI;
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
    /// G1 and G7 from their start classes: the guides scene opened on the web-service stand-in's guide,
    /// saved from the quit panel as a new guide, and that new guide opened again.
    /// </summary>
    public class GuideSceneTests : XRTestServer
    {
        private const string DEMO_GUIDE = "9e8d7c6b-5a49-4382-b1a0-f9e8d7c6b5a4";

        private readonly GuidesManager _guides;
        private readonly GuidesUIRE _ui;

        /// <summary>The guides scene as it opens over a production layout: its managers and UI.</summary>
        public GuideSceneTests()
        {
            var cache = new FileCacheManager(Path.Combine(Data, "cache"));
            cache.ChangeServerCache(Guid.NewGuid(), "test");
            Directory.CreateDirectory(cache.CachePath);
            Managers.Add<FileCacheManager>(cache);

            CoreUIScene.Menu();
            Create<ComponentManager>("Components", "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            // The layout scene under the guide: its grab behaviour is taken away while a guide runs.
            var grab = new GameObject("Grab");
            grab.SetActive(false);
            Create<LayoutBehaviour>("Layout", 0, "grabBehaviour", grab.AddComponent<GrabBehaviour>());
            Create<PlayerManager>("PlayerManager", 0);
            Create<TetherSphere>("Tether");
            Create<AuthorMenuManager>("AuthorMenu");
            Create<GuideSnapCommentManager>("SnapComments");
            _guides = Create<GuidesManager>("Guides", 0, "_objectsToKeep", new List<GameObject>());
            Create<GuideModelsManager>("Models", "_guidesManager", _guides);
            Create<GuideMediaManager>("Media", "_guidesManager", _guides);
            _ui = Create<GuidesUIRE>("GuidesUI", "_mainInterfaceElements", new List<Transform>());
            PlayerLoop.RunFrame();
        }

        private static T Create<T>(string name, params object[] fields) where T : Component => CoreUIScene.Wired<T>(name, fields);

        private static T Create<T>(string name, int depth, params object[] fields) where T : Component => CoreUIScene.Wired<T>(name, depth, fields);

        /// <summary>The guide's entry as the server lists it.</summary>
        private Guide Listed(string id)
        {
            using (var stream = File.OpenRead(Path.Combine(Data, "service", "guides", id + ".xml")))
            {
                return (Guide)new XmlSerializer(typeof(Guide)).Deserialize(stream);
            }
        }

        /// <summary>Opens the guide as the guide listing does, and runs frames until it is read.</summary>
        private void Open(Guide guide)
        {
            bool read = false;
            _guides.OnGuideReadSuccessful += () => read = true;
            _guides.LoadGuide(guide);
            RunUntil(() => read);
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

        [Fact]
        public void G7_SaveGuideAsNew()
        {
            Open(Listed(DEMO_GUIDE));
            _guides.SetCurrentMode(GuidesManager.Mode.Author);
            GuideDataManager data = _guides.DataManager;
            data.SetStepCritical(data.Steps[0], true);

            // The author's quit panel: save as new, which uploads the zip as a new guide in the folder.
            QuitGuidePanel quit = GuidesUI.QuitPanel;
            SceneWiring.Set(quit, "_layoutRects", new RectTransform[0]);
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
    }
}
