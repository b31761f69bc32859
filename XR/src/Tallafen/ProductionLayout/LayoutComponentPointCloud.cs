/*
 * Extends LayoutComponent with one unsigned field, ReadOneInEveryX, and adds no behaviour.
 */
using System.Xml.Serialization;

namespace Tallafen.ProductionLayout
{
    public class LayoutComponentPointCloud : LayoutComponent
	{
		public uint ReadOneInEveryX;
	}
}
