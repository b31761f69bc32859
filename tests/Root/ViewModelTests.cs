using System;
using System.Collections.Generic;
using System.IO;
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
    /// <summary>L6: choosing a model in the viewer starts its load behind the licence check, which the stand-in refuses.</summary>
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
                // The start-up's file cache, the core UI and the viewer scene's managers, then the viewer's start object.
                InteractionMenuManager menu = CoreUIScene.Viewer(Path.Combine(Data, "common"));
                errors.Clear();
                CoreUIScene.Wired<VRStart>("VRStart", 1);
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
            }
            finally
            {
                Application.logMessageReceived -= log;
                Managers.Remove<FileCacheManager>(Managers.Get<FileCacheManager>());
            }
        }
    }
}
