using System.IO;
using UnityEngine;

namespace Solrelia.BootFiles
{
    public class BootFilesManager : BaseBootFilesManager
    {
        /// <summary>
        /// Share links are ignored whenever the panorama kiosk file exists.
        /// </summary>
        protected override bool CanUseShareLinkFile => !File.Exists(PanoramaKioskManager.Instance.PanoramaKioskFile);

        /// <summary>
        /// The config is looked up in the process's working directory, so it depends on how the app
        /// is launched.
        /// </summary>
        protected override string ConfigFileLocation => Directory.GetCurrentDirectory();

        public override void SetPrefsWithClientConfigurationFile(ClientConfigurationFileData clientConfigurationFileData)
        {
            base.SetPrefsWithClientConfigurationFile(clientConfigurationFileData);
            var emulatedHeight = clientConfigurationFileData.EmulatedHeightValue;
            var usingMetric = GetNullableBoolValueFromString(clientConfigurationFileData.EmulatedHeightAsMetres);

            ProcessNullableBoolConfig(_userConfig.UsingMetricString, usingMetric);

            if (clientConfigurationFileData.HasEmulatedHeightValue)
            {
                // The height is given in the units of the metres setting and stored in metres, so
                // feet are converted first; it is clamped, for example 2.3 becomes 2.0 and 1.2 becomes 1.5.
                var heightInMetres = usingMetric == NullableBool.False ? emulatedHeight * 0.3048f : emulatedHeight;
                _userConfig.UpdateSettingsProperty(_userConfig.PlayerHeightString, Mathf.Clamp(heightInMetres, 1.5f, 2.0f));
            }
        }
    }
}
