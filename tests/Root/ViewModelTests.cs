using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Tests.ModelLoad;
using Tests.XR;
using TMPro;
using UnityEngine;
using XR.CADLoad;
using XR.General;
using XR.External;
using XR.ModelSelect;
using Xunit;

namespace Tests.Root
{
    /// <summary>L6: choosing a model in the viewer starts its load behind the licence check, which the stand-in refuses; behind it, the model is loaded and shown.</summary>
    public class ViewModelTests : XRTestServer
    {
        [Fact]
        public void L6_ViewModel()
        {
            var errors = new List<string>();
            Application.LogCallback log = (message, stack, type) => { if (type == LogType.Exception && stack.Contains("VRStart.")) errors.Add(message + stack); };
            Application.logMessageReceived += log;
            try
            {
                // The viewer scene.
                InteractionMenuManager menu = ViewerScene(Path.Combine(Data, "common"), errors);
                PlayerLoop.RunFrames(2);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors));

                // The user chooses a model: the viewer clears the old one and checks the licence first.
                var file = new CADFile(Guid.NewGuid(), "Sample", new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc), 0, null);
                SelectModelViewModel selection = (SelectModelViewModel)menu.SelectModelPanel;
                selection.LoadModel(file, null);
                Assert.Same(file, ApplicationManager.Instance.CurrentBaseCADFile);

                // The service refuses the visualisation licence: the viewer shows why and loads nothing.
                var error = (ErrorPanelViewModel)menu.ErrorDisplayInterface;
                TMP_Text title = SceneWiring.Get<TMP_Text>(error, "_titleText");
                RunUntil(() => title.text == "Experience License Check");
                Assert.True(error.gameObject.activeInHierarchy);
                Assert.Equal("No licence is available from this server.", SceneWiring.Get<TMP_Text>(error, "_errorText").text);
                Assert.Empty(BaseLicensingManager.Instance.Error);
                Assert.False(BaseLoadManager.Instance.IsComplete && AssemblyManager.Instance.Root != null);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors));

                // Behind the check, with the view LoadModel chose for a model with no experience: the licensed
                // branch loads the cached model file and shows it in the viewer's model container.
                string cached = Path.Combine(Managers.Get<FileCacheManager>().CachePath, file.Id.ToString());
                ModelFileWriter.Sample().Write(cached);
                File.SetLastWriteTimeUtc(cached, file.ModifiedDate);
                VRStart start = VRStart.Instance;
                FieldInfo view = typeof(VRStart).GetField("_view", BindingFlags.Instance | BindingFlags.NonPublic);
                view.SetValue(start, Enum.Parse(view.FieldType, "Visualization"));
                bool shown = false;
                start.StartCoroutine(Then((IEnumerator)typeof(VRStart).GetMethod("LoadLicensedModel", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(start, new object[] { file }), () => shown = true));
                RunUntil(() => shown);
                Assert.True(BaseLoadManager.Instance.IsComplete);
                Assert.Same(SceneWiring.Get<Transform>(start, "modelContainer"), AssemblyManager.Instance.Root.transform.parent);
                Assert.Equal(InteractionMenuMode.SingleUserVisualisation, InteractionMenuManager.Instance.InteractionMenuMode);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors));
            }
            finally
            {
                Application.logMessageReceived -= log;
                Managers.Remove<FileCacheManager>(Managers.Get<FileCacheManager>());
            }
        }

        /// <summary>
        /// The start-up's file cache, the core UI and the viewer scene's managers as the scene holds them,
        /// then the viewer's start object.
        /// </summary>
        private static InteractionMenuManager ViewerScene(string cacheFolder, List<string> errors)
        {
            InteractionMenuManager menu = CoreUIScene.Viewer(cacheFolder);
            errors.Clear();
            // The material swapper has started before the viewer wakes.
            CoreUIScene.SwapMaterial();
            PlayerLoop.RunFrame();
            // The viewer's model object holds its positioning behaviour beside the model view model.
            var model = new GameObject("CADModel", typeof(RectTransform));
            model.SetActive(false);
            model.AddComponent<PositionModelBehaviour>();
            CoreUIScene.Wired<VRStart>("VRStart", 1, "modelVM", CoreUIScene.Wired<global::XR.CADModel.CADModelViewModel>(model, 1));
            // The models' materials.
            QualityLevel quality = ViewerModel.Materials();
            CoreUIScene.Wired<QualityManager>("Quality", "_qualityLevels", new[] { quality });
            // The navigation and measure rows' serialized toggle lists, which the engine never leaves null.
            foreach (object row in new object[] { Solrelia.InteractionMenu.MenuRowNavigation.Instance, Solrelia.InteractionMenu.MenuRowMeasure.Instance })
            {
                SceneWiring.Set(row, "_activeActionToggles", new List<Solrelia.InteractionMenu.InteractionMenuToggle>());
            }
            return menu;
        }

        private static IEnumerator Then(IEnumerator routine, Action done)
        {
            yield return routine;
            done();
        }
    }
}
