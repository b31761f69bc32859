using UnityEngine;

namespace Solrelia.Sectioning
{
	/// <summary>
	/// Links a shader to the materials that replace it, opaque and transparent, when sectioning.
	/// </summary>
	[CreateAssetMenu(fileName = "Sectioning Material Lookup", menuName = "Solrelia/SectioningMaterialLookup")]
	public class SectioningMaterialLookup : ScriptableObject
	{
		public Shader OriginalShader;
		public Material ReplacementOpaqueMaterial;
		public Material ReplacementTransparentMaterial;
	}
}
