/*
 * Desktop manager that supplies its serialized URPAsset list as the base collection before base
 * initialisation builds the per-type lookup; its graphics settings override only calls the base.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Solrelia.URPAssetManagement
{
	public class DesktopURPAssetManager : URPAssetManager
	{
		[SerializeField] private URPAsset[] _urpAssets;

		protected override void Initialise()
		{
			if (_hasInitialised) { return; }

			_urpAssetCollection = _urpAssets;

			base.Initialise();
		}

		protected override void ApplyGraphicsSettingsToURPAsset(GraphicsSettings.GraphicsSettingsPreset graphicsSettingsPreset, UniversalRenderPipelineAsset urpAsset)
		{
			base.ApplyGraphicsSettingsToURPAsset(graphicsSettingsPreset, urpAsset);
		}
	}
}
