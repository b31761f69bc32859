/*
 * Guide object selection: whether selection is required or possible, selecting, and setting the
 * requirement.
 */
namespace Tallafen.Guides
{
    public interface IGuideSelectable
    {
        bool SelectionRequired { get; }

        bool CanBeSelected { get; }

        void Select();

        void SetSelectionRequirement(bool required, bool updateData = false);
    }
}
