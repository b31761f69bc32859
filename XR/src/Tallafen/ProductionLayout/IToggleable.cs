/*
 * Anything that flips its own state with a single Toggle call.
 */
namespace Tallafen.ProductionLayout
{
    public interface IToggleable
    {
        void Toggle();
    }
}
