using System.Reflection;
using TMPro;
using Tests.XR;
using UnityEngine;
using UnityEngine.UI;
using XR.General;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>
    /// P7: component manipulation analysis enters its mode only through the time-and-motion licence
    /// check, which the licence service refuses.
    /// </summary>
    public class TimeAndMotionLicenceTests : XRTestServer
    {
        [Fact]
        public void P7_TimeAndMotionLicenceRefused()
        {
            // The application builds its time-and-motion licence singleton once, on its licensing manager.
            typeof(TimeAndMotionLicenseManager).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, System.Activator.CreateInstance(typeof(TimeAndMotionLicenseManager), true));
            var errorObject = new GameObject("Error");
            errorObject.SetActive(false);
            ErrorPanelViewModel error = errorObject.AddComponent<ErrorPanelViewModel>();
            TMP_Text title = new GameObject("Title").AddComponent<TextMeshProUGUI>();
            TMP_Text message = new GameObject("Message").AddComponent<TextMeshProUGUI>();
            global::Tests.Root.RootScene.SetSerialized(error, "_titleText", title);
            global::Tests.Root.RootScene.SetSerialized(error, "_errorText", message);

            var progressObject = new GameObject("Progress");
            progressObject.SetActive(false);
            ProgressPanelViewModel progress = progressObject.AddComponent<ProgressPanelViewModel>();
            global::Tests.Root.RootScene.SetSerialized(progress, "_progressBar", new GameObject("Bar").AddComponent<Image>());
            global::Tests.Root.RootScene.SetSerialized(progress, "_isClosingParents", false);

            // What TryEnterCMAMode hands the check: the enter step runs only on a granted licence.
            bool entered = false;
            TimeAndMotionLicenseManager licence = TimeAndMotionLicenseManager.Instance;
            licence.CheckLicenseBeforeAction(() => entered = true, progress, error);

            RunUntil(() => errorObject.activeSelf);
            Assert.False(entered);
            Assert.Equal("Time and Motion License", title.text);
            Assert.False(string.IsNullOrEmpty(message.text));
            Assert.False(licence.HasCheckedOutTimeAndMotionLicense);
            Assert.False(progressObject.activeSelf);
        }
    }
}
