/*
 * Builds a SettingsViewModel whose serialized fields are wired by name to fresh toggles, text
 * fields and a canvas group. It flips the double-sided and transition toggles against the shared
 * ApplicationManager's current values, then calls Apply. It checks that the manager took both new
 * values, that PlayerPrefs holds the double-sided one, that no config-override key was written,
 * and that the panel's object ended inactive. A second Apply on unchanged toggles keeps the value.
 * The singleton's old values are restored at the end.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.ModelSelect;
using Xunit;

namespace Tests.Root
{
    /// <summary>S9: the settings panel writes the user's options through ApplicationManager to PlayerPrefs.</summary>
    public class SettingsTests : RootScene
    {
        private static Toggle NewToggle(string name, bool active = true)
        {
            var go = new GameObject(name);
            go.SetActive(active);
            return go.AddComponent<Toggle>();
        }

        [Fact]
        public void S9_Settings()
        {
            var app = ApplicationManager.Instance;
            Toggle doubleSided = NewToggle("DoubleSided");
            Toggle transition = NewToggle("Transition");
            // Without a boot config that overrides settings the override toggle stays hidden.
            Toggle configOverride = NewToggle("ConfigOverride", false);
            SettingsViewModel settings = Create<SettingsViewModel>("Settings",
                "_doubleSidedRenderingToggle", doubleSided,
                "_transitionModeToggle", transition,
                "_configFileOverrideToggle", configOverride,
                "_cacheFilesText", new GameObject("Files").AddComponent<TextMeshProUGUI>(),
                "_cacheSizeText", new GameObject("Size").AddComponent<TextMeshProUGUI>(),
                "_contentPanelCanvasGroup", new GameObject("Content").AddComponent<CanvasGroup>());

            bool wasDoubleSided = app.IsDoubleSided;
            bool wasTransition = app.IsTransitionMode;
            // Inverting whatever state earlier tests left makes sure Apply sees a real change; for
            // example, false becomes true.
            doubleSided.isOn = !wasDoubleSided;
            transition.isOn = !wasTransition;
            settings.Apply();

            Assert.Equal(!wasDoubleSided, app.IsDoubleSided);
            // The setting is stored as bool.ToString, so true is kept as "True".
            Assert.Equal((!wasDoubleSided).ToString(), PlayerPrefs.GetString(app.DoubleSided));
            Assert.Equal(!wasTransition, app.IsTransitionMode);
            Assert.False(PlayerPrefs.HasKey(app.ConfigFileOverride));
            Assert.False(settings.gameObject.activeSelf);

            // Applying the same values again changes nothing.
            settings.gameObject.SetActive(true);
            settings.Apply();
            Assert.Equal(!wasDoubleSided, app.IsDoubleSided);

            // Put back for the other tests, which share the one application manager.
            app.SetDoubleSided(wasDoubleSided);
            app.SetTransitionMode(wasTransition);
        }
    }
}
