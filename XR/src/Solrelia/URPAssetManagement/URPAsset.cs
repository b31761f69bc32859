/*
 * Asset pairing a Universal Render Pipeline asset with the type key URPAssetManager uses to look
 * it up.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Solrelia.URPAssetManagement
{
	[CreateAssetMenu(fileName = "URPAsset", menuName = "Solrelia/URPAsset")]
	public class URPAsset : ScriptableObject
	{
		public URPAssetTypeEnum AssetType;
		public UniversalRenderPipelineAsset RenderPipelineAsset;
	}
}
