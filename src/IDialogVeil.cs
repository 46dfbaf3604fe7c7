using Avalonia.Controls;

namespace MidaLix.Views;

/// <summary>
/// A window that dims itself with its own veil while a modal it owns is open
/// (<see cref="Modal"/> shows this veil instead of laying a scrim over the window).
/// </summary>
public interface IDialogVeil
{
    Border? DialogVeil { get; }
}
