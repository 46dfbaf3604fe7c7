using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// Base for every MODAL field window: sizes itself to fit the screen and adds a
/// "Report Issue" glyph to its title bar.
/// </summary>
public abstract class FormDialog : Window, IDialogVeil
{
    /// <summary>
    /// A dim layer over this dialog's own content, shown while it has an open modal child.
    /// Hidden + hit-test-disabled until a child opens; Modal.AttachScrim drives it.
    /// </summary>
    public Border? DialogVeil { get; private set; }
    private IDisposable? _scrim;
    private static int _openCount;

    /// <summary>Fires true when the first dialog window opens and false when the LAST one closes.</summary>
    public static event Action<bool>? AnyOpenChanged;

    protected FormDialog()
    {
        Ui.ConstrainToScreen(this, 0.94, 0.96);
        Opened += (_, _) =>
        {
            EnsureVeil();
            if (ShowFeedbackButton) InjectFeedbackButton();
            if (Owner is Window owner) _scrim = Modal.AttachScrim(owner);
            // The count is shared by all FormDialog windows, so the event fires only on the 0→1
            // and 1→0 transitions.
            if (++_openCount == 1) AnyOpenChanged?.Invoke(true);
        };
        Closed += (_, _) =>
        {
            _scrim?.Dispose();
            // Cleared so a later Closed cannot dispose the same scrim twice.
            _scrim = null;
            if (--_openCount == 0) AnyOpenChanged?.Invoke(false);
        };
    }

    /// <summary>Wrap the concrete dialog's original content in a Grid with an on-demand dim veil
    /// placed above that content. Done once.
    /// Driven by <see cref="Modal.AttachScrim"/> via the <see cref="DialogVeil"/> property.</summary>
    private void EnsureVeil()
    {
        if (DialogVeil != null) return;
        // Only Border content is wrapped; any other content leaves DialogVeil null and the dialog
        // gets no veil.
        if (Content is not Border oldChild) return;
        Border veil = new Border
        {
            Margin       = oldChild.Margin,
            CornerRadius = oldChild.CornerRadius,
            Background   = Application.Current?.FindResource("DialogVeil") as IBrush ?? Brushes.Transparent,
            ClipToBounds = true,
            IsVisible    = false,
            IsHitTestVisible = false
        };
        DialogVeil = veil;
        // A control can have only one parent, so it is detached from the window before going into
        // the Grid.
        Content = null;
        Grid root = new Grid();
        root.Children.Add(oldChild);   // the dialog's own layout
        root.Children.Add(veil);       // dim ABOVE it (over every input), hidden unless a modal child is open
        Content = root;
    }
    private bool _fbInjected;

    /// <summary>Whether the dialog gets a Report-Issue glyph in its title bar. On by default.</summary>
    protected virtual bool ShowFeedbackButton => true;

    /// <summary>Injects the header glyph onto the window chrome (see
    /// <see cref="ShowFeedbackButton"/>). Once per window.</summary>
    private void InjectFeedbackButton()
    {
        if (_fbInjected) return;
        // The flag keeps the injector's result, so a failed injection is tried again on the next
        // Opened.
        _fbInjected = FeedbackButton.InjectHeaderIcon(this, Title ?? "—");
    }

    /// <summary>
    /// Builds one recipient per student with placeholder values filled in, then hands them to the
    /// main window's send screen. Without a MainWindow (the owner or the app's main window),
    /// nothing is sent and the dialog stays open.
    /// </summary>
    protected void SendToParents(IEnumerable<(string Name, string? Mobile)> students, DateTime d)
    {
        var list = students.ToList();
        if (list.Count == 0) return;
        // Date and day name are computed once so every recipient gets the same values.
        string hijri = Ui.HijriDate(d);
        string day = Ui.DayName(d);
        var recipients = list.Select(s => new ComposeRecipient
        {
            Name = s.Name,
            Mobile = s.Mobile,
            Tokens = new Dictionary<string, string>
            {
                ["{FullName}"] = s.Name,
                ["{First}"] = Ui.FirstName(s.Name),
                ["{SchoolName}"] = ApiClient.Instance.SchoolName,
                ["{date}"] = hijri,
                ["{dayname}"] = day
            }
        }).ToList();
        if ((Owner as MainWindow ?? (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow) is MainWindow w)
        {
            // Close(true) comes after navigation so the send screen already holds the recipients
            // when this dialog goes away.
            w.NavigateToSend(recipients, "student");
            Close(true);
        }
    }
}
