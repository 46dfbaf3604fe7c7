/*
 * A button whose face shows a chosen Hijri date, with a flyout holding day, month and year combos,
 * an Apply button and, when clearable, a Clear button. The date is read back from the combos on
 * demand through Value, which is null until every part is chosen and the parts convert. Apply
 * refreshes the face, closes the flyout and then raises Applied, so listeners read the new value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// A date button that opens a small Hijri picker (three Hijri combos + Apply/Clear).
/// </summary>
public partial class HijriDatePopover : Button
{
    /// <summary>
    /// Raised only by Apply, after the face is updated; Clear changes the face without raising it.
    /// </summary>
    public event Action? Applied;
    private readonly ComboBox _d, _m, _y;

    /// <summary>
    /// Looks up a theme brush with TryFindResource and falls back to gray when the key is missing
    /// or is not a brush.
    /// </summary>
    private static IBrush Tok(string k) => Avalonia.Application.Current?.TryFindResource(k, out var o) == true && o is IBrush b ? b : Brushes.Gray;

    public HijriDatePopover(DateTime? init = null, bool clearable = false)
    {
        Height = 44;
        Padding = new Thickness(12, 0);
        VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center;
        CornerRadius = new CornerRadius(10);
        Background = Tok("InputBg");
        BorderBrush = Tok("InputBorder");
        BorderThickness = new Thickness(1);

        // The combos are built around the Hijri parts of the initial date, or of today when none
        // is given. The year combo is bounded by two years before that year and one year after it.
        var (hy, hm, hd) = Ui.HijriParts(init ?? DateTime.Today);
        _d = DateCombos.Num(1, 30);
        _m = DateCombos.Num(1, 12);
        _y = DateCombos.Num(hy - 2, hy + 1);
        // A clearable picker with no initial date gets no preselection, so it does not start on
        // today.
        if (init.HasValue || !clearable)
        {
            DateCombos.Sel(_d, hd);
            DateCombos.Sel(_m, hm);
            DateCombos.Sel(_y, hy);
        }

        var apply = new Button { Content = "تطبيق", Classes = { "primary" }, HorizontalAlignment = HorizontalAlignment.Stretch };
        apply.Click += (_, _) =>
        {
            Content = Label();
            (Flyout as Flyout)?.Hide();
            Applied?.Invoke();
        };
        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        btns.Children.Add(apply);
        if (clearable)
        {
            var clr = new Button { Content = "مسح", Classes = { "secondary" } };
            clr.Click += (_, _) =>
            {
                DateCombos.Reset(_d, _m, _y);
                Content = Label();
            };
            btns.Children.Add(clr);
        }
        var pane = new Avalonia.Controls.StackPanel { Spacing = 10, Width = 248 };
        pane.Children.Add(new Avalonia.Controls.TextBlock { Text = "التاريخ", FontSize = 13, FontWeight = FontWeight.SemiBold });
        pane.Children.Add(DateCombos.Header());
        pane.Children.Add(DateCombos.Row(null, _d, _m, _y));
        pane.Children.Add(btns);
        Flyout = new Flyout { Content = pane, Placement = Avalonia.Controls.PlacementMode.BottomEdgeAlignedRight };
        ((Flyout)Flyout).FlyoutPresenterClasses.Add("datepop");
        Content = Label();
    }

    /// <summary>The chosen Hijri date; null when any part is left on the placeholder or the date is invalid.</summary>
    public DateTime? Value
    {
        get
        {
            var day = DateCombos.Tag(_d);
            var mon = DateCombos.Tag(_m);
            var year = DateCombos.Tag(_y);
            // A zero tag from any combo means that part is unset.
            if (day == 0 || mon == 0 || year == 0) return null;
            // Any exception from the conversion is turned into null rather than passed to the
            // caller.
            try { return Ui.FromHijri(year, mon, day); }
            catch { return null; }
        }
    }

    /// <summary>
    /// Falls back to today whenever Value is null.
    /// </summary>
    public DateTime ValueOrToday => Value ?? DateTime.Today;

    /// <summary>The button's face: the chosen Hijri date, or a prompt while unset.</summary>
    private Control Label() => Value is DateTime v
        ? DatePopoverChrome.Label(Ui.HijriDate(v), Tok("TextPrimary"), Tok("TextMuted"))
        : DatePopoverChrome.Label("اختر التاريخ", Tok("TextMuted"), Tok("TextMuted"));
}
