/*
 * A handheld menu panel exposing its active state, author menu and button, with activation.
 */
namespace Tallafen.Guides.UI
{
    public interface IHandheldMenuPanel
    {
        bool IsActive { get; }

        AuthorMenu AuthorMenu { get; }

        HandheldMenuPanelButton HandheldMenuPanelButton { get; }

        void SetPanelActiveState(bool active);
    }
}
