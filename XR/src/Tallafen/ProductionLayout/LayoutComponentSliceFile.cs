/*
 * Extends LayoutComponent with one Guid field, BaseModelGUID, and holds data only.
 */
using System;
using System.Xml.Serialization;

namespace Tallafen.ProductionLayout
{
    public class LayoutComponentSliceFile : LayoutComponent
	{
		public Guid BaseModelGUID;
	}
}
