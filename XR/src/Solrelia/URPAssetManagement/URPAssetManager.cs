/*
 * Keeps one instantiated copy of each configured URP asset, keyed by type, and switches
 * QualitySettings.renderPipeline between them. Initialise runs from Awake or from the first public
 * access that needs it, fills the dictionary and activates the default type's copy. Graphics
 * presets are written to these copies, not to the source assets. Subclasses must set
 * _urpAssetCollection before base Initialise iterates it.
 */
using System.Collections.Generic;
using Solrelia.GraphicsSettings;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Solrelia.URPAssetManagement
{
	public class URPAssetManager : MonoBehaviour
	{
		protected URPAsset[] _urpAssetCollection = null;

		[SerializeField] URPAssetTypeEnum _defaultURPAssetType = URPAssetTypeEnum.ModelRendering;

		private Dictionary<URPAssetTypeEnum, UniversalRenderPipelineAsset> _allURPAssets = new Dictionary<URPAssetTypeEnum, UniversalRenderPipelineAsset>();
		private UniversalRenderPipelineAsset _defaultURPAsset = null;
		/// <summary>
		/// Starts as ModelRendering, but no pipeline is assigned until UseURPAsset succeeds.
		/// </summary>
		private URPAssetTypeEnum _currentInUseURPAssetType = URPAssetTypeEnum.ModelRendering;

		protected bool _hasInitialised = false;

		public URPAssetTypeEnum CurrentURPAssetType { get { return _currentInUseURPAssetType; } }
		public UniversalRenderPipelineAsset GetDefaultURPAsset
		{
			get
			{
				if (!_hasInitialised) { Initialise(); }
				return _defaultURPAsset;
			}
		}

		public UniversalRenderPipelineAsset GetAssetByType(URPAssetTypeEnum assetType)
		{
			if (!_hasInitialised) { Initialise(); }

			if (_allURPAssets.ContainsKey(assetType)) { return _allURPAssets[assetType]; }

			// Types with no configured asset yield null.
			return null;
		}

		public void ApplyGraphicsSettingsToURPAssets(GraphicsSettings.GraphicsSettingsPreset graphicsSettingsPreset)
		{
			if (!_hasInitialised) { Initialise(); }

			if (_allURPAssets == null || _allURPAssets.Count == 0) { return; }

			foreach (var urpAsset in _allURPAssets)
			{
				ApplyGraphicsSettingsToURPAsset(graphicsSettingsPreset, urpAsset.Value);
			}
		}

		public void UseURPAsset(URPAssetTypeEnum urpType)
		{
			// Skips reassigning the pipeline when this type's asset is already the active one.
			if (_currentInUseURPAssetType == urpType && _allURPAssets.ContainsKey(urpType) && QualitySettings.renderPipeline == _allURPAssets[urpType]) { return; }

			// An unknown type changes neither the active pipeline nor the current type.
			if (_allURPAssets.ContainsKey(urpType))
			{
				QualitySettings.renderPipeline = _allURPAssets[urpType];
				_currentInUseURPAssetType = urpType;
			}
		}

		protected virtual void Initialise()
		{
			if (_hasInitialised) { return; }

			foreach (var urpAsset in _urpAssetCollection)
			{
				var instantiatedAsset = Instantiate(urpAsset.RenderPipelineAsset);
				// Dictionary.Add throws on a repeated key, so each AssetType may appear only once
				// in the collection.
				_allURPAssets.Add(urpAsset.AssetType, instantiatedAsset);

				if (urpAsset.AssetType == _defaultURPAssetType && _defaultURPAsset == null)
				{
					_defaultURPAsset = instantiatedAsset;
					// Assigns the pipeline even when the default matches the initial current type.
					UseURPAsset(_defaultURPAssetType);
				}
			}

			_hasInitialised = true;
		}

		protected virtual void ApplyGraphicsSettingsToURPAsset(GraphicsSettings.GraphicsSettingsPreset graphicsSettingsPreset, UniversalRenderPipelineAsset urpAsset)
		{
			// Maps the AntiAliasing index to an MSAA sample count: 0 gives 1, 1 gives 2, 2 gives 4
			// and 3 gives 8. Any other value leaves 0.
			int msaaToUse = 0;
			switch (graphicsSettingsPreset.AntiAliasing)
			{
				case 0:
					msaaToUse = 1;
					break;
				case 1:
					msaaToUse = 2;
					break;
				case 2:
					msaaToUse = 4;
					break;
				case 3:
					msaaToUse = 8;
					break;
			}
			urpAsset.msaaSampleCount = msaaToUse;
			urpAsset.smallMeshScreenPercentage = graphicsSettingsPreset.SmallMeshScreenPercentage;
			urpAsset.shadowDistance = graphicsSettingsPreset.ShadowCastDistance;
		}

		private void Awake()
		{
			// Initialises on Awake so the default pipeline is active before other code asks for
			// it.
			Initialise();
		}
	}
}
