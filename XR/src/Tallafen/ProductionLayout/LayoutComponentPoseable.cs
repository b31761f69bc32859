/*
 * Extends LayoutComponent with a PoseableType value and a Pose string, and holds data only.
 */
using System.Xml.Serialization;

namespace Tallafen.ProductionLayout
{
    public class LayoutComponentPoseable : LayoutComponent
	{
		public PoseableType PoseableType;

		public string Pose;
	}
}
