/*
 * Plain data pairing a material string with a name string.
 */
using System.Xml.Serialization;

namespace Tallafen.ProductionLayout
{
    public class LayoutComponentMaterial
	{
		public string Material;

		public string Name;
	}
}
