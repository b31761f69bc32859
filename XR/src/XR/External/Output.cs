using System.Xml.Serialization;

namespace XR.External
{
    /// <summary>
    /// A processing output of a CAD model (for example an alternate binary). Only the output types
    /// AdditionalFileHelper shows are user selectable.
    /// </summary>
    public class Output : ModelAdditionalFile
    {
        [XmlAttribute] public string Type;

        [XmlAttribute] public string Description;

        public override EModelListingSelectableType SelectableType => EModelListingSelectableType.Output;

        public override bool IsUserSelectable =>
            !AdditionalFileHelper.OutputShouldBeHiddenFromUser(string.IsNullOrEmpty(Type) ? (Name ?? string.Empty) : Type);
    }
}
