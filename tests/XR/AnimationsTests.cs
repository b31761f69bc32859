using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tests.Other;
using UnityEngine;
using XR.Animation;
using XR.External;
using XR.General;
using Xunit;

namespace Tests.XR
{
    /// <summary>V3: an animation experience of the loaded model, loaded through the animation manager and played.</summary>
    public class AnimationsTests : OtherServerScene
    {
        /// <summary>The points move 0.5 along z over five frames, relative to where they stand.</summary>
        private const string Animation =
            "<Framesets count=\"1\" type=\"relative\"><Frameset name=\"Lift\" frame_count=\"5\" num_instances=\"1\">"
            + "<Instance name=\"0:Cloud_1:\"><Frame num=\"0\" location=\"0 0 0\"/><Frame num=\"4\" location=\"0 0 0.5\"/></Instance>"
            + "</Frameset></Framesets>";

        /// <summary>The CoreUI scene's animation manager with its interface panel, initialised as CoreUISceneManager does.</summary>
        private static AnimationManager Manager(out TMPro.TMP_Text error)
        {
            CoreInterface();
            AnimationManager manager = SceneWiring.Create<AnimationManager>("Animations");
            // The panel's title bar is optional; the scene's one is left out.
            var panel = SceneWiring.Get<AnimationInterfacePanel>(manager, "_animationInterfacePanel");
            SceneWiring.Set(SceneWiring.Get<BasePanelBehaviour>(panel, "_panelBehaviour"), "_panelTitleBar", null);
            SceneWiring.Set(panel, "_progressPanel", Progress());
            SceneWiring.Set(panel, "_errorPanel", Error(out _));
            // Each animation's row blocks with its own progress and error panels.
            var row = SceneWiring.Get<AnimationPreviewRow>(panel, "_animationPreviewRowPrefab");
            SceneWiring.Set(row, "_blockingProgressPanel", Progress());
            SceneWiring.Set(row, "_blockingErrorPanel", Error(out error));
            manager.Initialise();
            return manager;
        }

        [Fact]
        public async Task V3_Animations()
        {
            var loaded = await ViewerModel.LoadAsync();
            using ViewerModel model = loaded.Model;
            FileCacheManager cache = ConnectedCache();
            try
            {
                Guid id = AddExperience("animation.xml", Animation);
                var experience = new Experience(id, "Lift", "Animation", DateTime.UtcNow, "package.tallafen");
                AnimationManager manager = Manager(out TMPro.TMP_Text error);

                // As the viewer does for a model with animation experiences.
                Transform root = loaded.Result.CentredRoot;
                manager.ManageNewAnimationExperience(0, root, model.File, new List<Experience> { experience });
                AnimationViewModel animation = Array.Find(manager.GetComponentsInChildren<AnimationController>(), c => c.ModelRoot == root).AnimationVM;
                RunUntil(() => animation.PlaybackReady || error.text.Length > 0);
                Assert.Equal(string.Empty, error.text);
                Assert.Equal(4, animation.FrameCount);

                // End plays the last frame, Beginning the first: the points move and come back.
                Transform cloud = root.Find("Cloud_1");
                Vector3 start = cloud.localPosition;
                animation.End();
                PlayerLoop.RunFrames(3);
                Assert.Equal(4, animation.Frame);
                Assert.Equal(start + new Vector3(0f, 0f, 0.5f), cloud.localPosition);
                animation.Beginning();
                PlayerLoop.RunFrames(3);
                Assert.Equal(0, animation.Frame);
                Assert.Equal(start, cloud.localPosition);
            }
            finally
            {
                Managers.Remove<FileCacheManager>(cache);
            }
        }

        [Fact]
        public async Task AnAnimationMissingFromTheServerIsReportedOnItsRow()
        {
            var loaded = await ViewerModel.LoadAsync();
            using ViewerModel model = loaded.Model;
            FileCacheManager cache = ConnectedCache();
            try
            {
                AnimationManager manager = Manager(out TMPro.TMP_Text error);
                var missing = new Experience(Guid.NewGuid(), "Lift", "Animation", DateTime.UtcNow, "package.tallafen");
                manager.ManageNewAnimationExperience(0, loaded.Result.CentredRoot, model.File, new List<Experience> { missing });
                RunUntil(() => error.text.Length > 0);
                Assert.StartsWith("The experience file is not available at this time.", error.text);
            }
            finally
            {
                Managers.Remove<FileCacheManager>(cache);
            }
        }
    }
}
