/*
 * A reversible step that can be undone and then redone.
 */
namespace Tallafen.ProductionLayout
{
    public interface IUndoAction
    {
        void Undo();
        void Redo();
    }
}
