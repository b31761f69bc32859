/*
 * Applies a graphics preset on desktop. The base class applies the shared settings first, then
 * ApplyPlatformSettings copies the Vsync and FrameRateLimit of the _currentInUsePreset field, not
 * the argument, into Unity's quality and application settings.
 */
using UnityEngine;

namespace Solrelia.GraphicsSettings
    {
    public class DesktopGraphicsSettingsManager : GraphicsSettingsManager
        {
        protected override void ApplyGraphicsSettingsPreset(GraphicsSettingsPreset graphicsSettingsPreset)
            {
            // Apply generic graphics settings
            base.ApplyGraphicsSettingsPreset(graphicsSettingsPreset);

            // Apply platform specific graphics settings
            ApplyPlatformSettings();
            }

        /// <summary>
        /// Vsync true means one vertical blank per frame, false means none; FrameRateLimit is
        /// truncated by the int cast, so 59.9 becomes 59.
        /// </summary>
        private void ApplyPlatformSettings()
            {
            // Vsync
            QualitySettings.vSyncCount = (_currentInUsePreset.Vsync == true) ? 1 : 0;
            // Frame Rate
            Application.targetFrameRate = (int)_currentInUsePreset.FrameRateLimit;
            }
        }
    }
