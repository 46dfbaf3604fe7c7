/*
 * Builds and runs a dialog that edits one attendance record in one of three modes (absence,
 * lateness, or note/permission) and sends the edited type, degree, notes and date back through the
 * API. The constructor builds every control, fills them from the record and, outside note mode,
 * starts loading the type list from the server. The type list and the `_violations` list share
 * indexes, so picking a type sets its degree. For a lateness, the excuse, period and minutes are
 * packed into the notes text, and `ParseLateNotes` and `Save` both use the " — " separator.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;
using Material.Icons;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace MidaLix.Views;

// Edit dialog for an absence (غياب), a lateness (تأخير), or a note/permission (ملاحظة / إذن).
// It lets the user change the type, the degree, the date, and the notes; choosing a type applies
// its own degree. A lateness keeps its excuse, period and minutes inside the notes text.
// A note/permission is edited by text, its type limited to note or permission.
public class EditAttendanceDialog : FormDialog
{
    /// <summary>
    /// The record being edited; its Id identifies it on save, and its Type and Degree serve as
    /// fallbacks when the server list lacks them.
    /// </summary>
    private readonly AttendanceRecordDto _rec;
    /// <summary>
    /// Mode flags taken from the mode string: "late" and "note" set one each, and any other value
    /// is treated as an absence.
    /// </summary>
    private readonly bool _late, _note;
    private readonly System.Globalization.UmAlQuraCalendar _hijri = new System.Globalization.UmAlQuraCalendar();

    private ComboBox _type, _excuse, _period;
    private HijriDatePopover _date;
    private Control _excuseField, _periodField, _minutesField, _degreeField;
    private NumericUpDown _degree;
    private TextBox _minutes, _notes;
    /// <summary>
    /// Kept index-aligned with the items of `_type`, so `_violations[i]` gives the degree for item
    /// i. It stays empty in note mode and until `LoadTypes` finishes, and during that time choosing
    /// a type leaves the degree unchanged.
    /// </summary>
    private List<ViolationDto> _violations = new();
    /// <summary>
    /// Set while code fills or selects `_type` items, so the resulting SelectionChanged events do
    /// not replace the record's stored degree with a list default.
    /// </summary>
    private bool _suppress;

    public EditAttendanceDialog(AttendanceRecordDto rec, string mode)
    {
        _rec = rec;
        _late = mode == "late";
        _note = mode == "note";
        Title = _note ? "تعديل الملاحظة أو الإذن" : (_late ? "تعديل التأخير" : "تعديل الغياب");
        Width = 460;
        SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;

        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;

        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { Avalonia.Controls.WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var panel = new StackPanel { Margin = new Thickness(24, 20), Spacing = 9 };

        panel.Children.Add(new TextBlock
        {
            Text = _note ? "تعديل الملاحظة أو الإذن"
                 : (_late ? "تعديل التأخير" : "تعديل الغياب"),
            FontSize = 19, FontWeight = FontWeight.ExtraBold,
            Foreground = Tok("TextPrimary")
        });
        panel.Children.Add(new TextBlock { Text = rec.StudentName, FontSize = 13.5, Foreground = Tok("TextMuted") });

        // type — choose the violation
        _type = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxDropDownHeight = 300,
            Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder")
        };
        // Only a selection the user makes reaches `OnType`; filling the list from code is skipped
        // through `_suppress`.
        _type.SelectionChanged += (_, _) => { if (!_suppress) OnType(); };
        panel.Children.Add(Field(_note ? "النوع" : (_late ? "نوع التأخير (اختر)" : "نوع الغياب (اختر)"), _type));

        if (_late)
        {
            _excuse = TextCombo("بدون عذر", "بعذر");
            _excuseField = Field("نوع العذر", _excuse);
            panel.Children.Add(_excuseField);

            // Hidden at first; `UpdatePeriodVisibility` shows it only when the selected type name
            // contains "حصة".
            _period = TextCombo(AddAbsenceDialog.Periods);
            _periodField = Field("الحصة", _period);
            _periodField.IsVisible = false;
            panel.Children.Add(_periodField);

            _minutes = new TextBox
            {
                Watermark = "عدد الدقائق",
                Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
                Background = Tok("InputBg"), BorderBrush = Tok("InputBorder")
            };
            var calc = new Button
            {
                Classes = { "primary" }, Height = 44,
                Content = IconText(MaterialIconKind.Calculator, "احسب", 16, Brushes.White),
                Margin = new Thickness(8, 0, 0, 0)
            };
            // The minutes text is replaced only when the calculator returns a value; cancelling it
            // leaves the current text as it is.
            calc.Click += async (_, _) =>
            {
                var owner = TopLevel.GetTopLevel(this) as Window;
                if (owner == null) return;
                var mins = await new LateCalcDialog().ShowDialog<int?>(owner);
                if (mins.HasValue) _minutes.Text = mins.Value.ToString();
            };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(_minutes, 0); Grid.SetColumn(calc, 1);
            row.Children.Add(_minutes); row.Children.Add(calc);
            _minutesField = Field("مدة التأخير (بالدقائق)", row);
            panel.Children.Add(_minutesField);
        }

        // degree — auto from the chosen type, editable number box (hidden for a note/permission)
        _degree = new NumericUpDown
        {
            Minimum = 0, Maximum = 100, Increment = 1, Value = rec.Degree, FormatString = "0",
            Height = 44, CornerRadius = new CornerRadius(10),
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder")
        };
        _degreeField = Field("الحسم", _degree);
        // Hidden in note mode, yet `Save` still sends its value, which stays at the record's
        // degree there because `_violations` is empty.
        _degreeField.IsVisible = !_note;
        panel.Children.Add(_degreeField);
        // Starts at the record's date; `SelectedDate` reads it back when saving.
        _date = new HijriDatePopover(_rec.Date, false) { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Right };
        panel.Children.Add(Field("التاريخ", _date));

        _notes = new TextBox
        {
            MinHeight = _note ? 100 : 60, CornerRadius = new CornerRadius(10), FontSize = 13.5,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top,
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder")
        };
        panel.Children.Add(Field(_note ? "النص" : "ملاحظات", _notes));

        // buttons
        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 10, Margin = new Thickness(0, 4, 0, 0)
        };
        var save = new Button { Classes = { "primary" }, Height = 44, Content = IconText(MaterialIconKind.ContentSave, "حفظ التعديل", 16, Brushes.White), Padding = new Thickness(16, 0) };
        save.Click += async (_, _) => await Save();
        var exit = new Button { Content = "خروج", Classes = { "secondary" }, Height = 44, Padding = new Thickness(14, 0) };
        exit.Click += (_, _) => Close(false);
        btns.Children.Add(save); btns.Children.Add(exit);
        panel.Children.Add(btns);

        // prefill the editable state from the record
        if (_late) ParseLateNotes(rec.Notes);
        else _notes.Text = rec.Notes ?? "";
        // a note/permission only offers these two types
        if (_note)
        {
            // Suppressed so `OnType` does not run for these fixed items. Any stored type other
            // than "إذن" selects the first item.
            _suppress = true;
            _type.Items.Clear();
            foreach (var t in new[] { "ملاحظة", "إذن" })
                _type.Items.Add(new ComboBoxItem { Content = t });
            _type.SelectedIndex = rec.Type == "إذن" ? 1 : 0;
            _suppress = false;
        }

        // Escape closes with false, the same result as the exit button.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(false); };

        Content = new Avalonia.Controls.Border
        {
            Background = Brushes.White,
            BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = new Avalonia.Controls.ScrollViewer { Content = panel }
        };
        // Started without awaiting, so the window shows first and the type list fills in when the
        // server replies; note mode skips it because its types are fixed.
        if (!_note) _ = LoadTypes();
    }

    // ---- types ----
    private async Task LoadTypes()
    {
        await ApiClient.Instance.EnsureLoginAsync();
        _violations = await ApiClient.Instance.GetViolationsAsync(_late ? "late" : "absence");
        var names = _violations.Select(v => v.Name).ToList();
        // A stored type missing from the server list is put first in both lists with the record's
        // own degree, so the index alignment holds and selecting it again restores the original
        // degree.
        if (!string.IsNullOrWhiteSpace(_rec.Type) && !names.Contains(_rec.Type))
        { names.Insert(0, _rec.Type); _violations.Insert(0, new ViolationDto { Name = _rec.Type, Degree = _rec.Degree }); }

        _suppress = true;
        _type.Items.Clear();
        foreach (var n in names)
            _type.Items.Add(new ComboBoxItem { Content = n });
        var idx = names.FindIndex(n => n == _rec.Type);
        // Selects the record's type, falls back to the first item, and uses -1 when the list is
        // empty.
        _type.SelectedIndex = idx >= 0 ? idx : (names.Count > 0 ? 0 : -1);
        _suppress = false;
        // Called directly because `_suppress` kept `OnType` from running for the selection made
        // above.
        UpdatePeriodVisibility();
    }

    private void OnType()
    {
        // the degree follows the chosen type
        if (_type.SelectedIndex >= 0 && _type.SelectedIndex < _violations.Count)
            _degree.Value = _violations[_type.SelectedIndex].Degree;
        UpdatePeriodVisibility();
    }

    private void UpdatePeriodVisibility()
    {
        if (!_late) return;
        // An empty string when nothing is selected, so the period field is hidden then.
        var t = (_type.SelectedItem as ComboBoxItem)?.Content as string ?? "";
        _periodField.IsVisible = t.Contains("حصة");
    }

    // split the stored notes back into the late-calc fields + the note text
    private void ParseLateNotes(string notes)
    {
        var extra = new List<string>();
        // Splits on the same " — " separator that `Save` joins with. For example, "بعذر — مدة
        // التأخير: 15 دقيقة — نص" selects the excuse item, sets minutes to "15" and leaves "نص" as
        // the note text. Carriage returns are dropped first.
        foreach (var part in (notes ?? "").Replace("\r", "").Split(" — "))
        {
            var s = part.Trim();
            if (s.Length == 0) continue;
            // Parts are recognised by content, not by position, so the order of the parts does not
            // matter; `SelectText` keeps the current item when no item matches.
            if (s == "بدون عذر" || s == "بعذر") SelectText(_excuse, s);
            else if (AddAbsenceDialog.Periods.Contains(s)) SelectText(_period, s);
            else if (s.StartsWith("مدة التأخير"))
                _minutes.Text = new string(Ar.Digits(s).Where(char.IsDigit).ToArray());
            else extra.Add(s);
        }
        // Unrecognised parts are joined again with the same separator, so free text that contains
        // " — " survives the round trip.
        _notes.Text = string.Join(" — ", extra);
    }

    private DateTime SelectedDate() => _date.ValueOrToday;

    private async Task Save()
    {
        // Falls back to the record's stored type when no item is selected, for example when the
        // list loaded empty.
        var type = (_type.SelectedItem as ComboBoxItem)?.Content as string ?? _rec.Type;

        string? notes;
        if (_late)
        {
            // Only digit characters are kept; when none remain, the minutes part is left out of
            // the notes entirely.
            var mins = new string(Ar.Digits(_minutes.Text ?? "").Where(char.IsDigit).ToArray());
            // The order is excuse, period (only while its field is visible), minutes, then free
            // text; null or blank parts are dropped before joining.
            var parts = new[] { Sel(_excuse), _periodField.IsVisible ? Sel(_period) : null,
                                mins.Length > 0 ? $"مدة التأخير: {mins} دقيقة" : null, _notes.Text?.Trim() }
                        .Where(s => !string.IsNullOrWhiteSpace(s));
            notes = string.Join(" — ", parts);
        }
        else
        {
            notes = _notes.Text?.Trim();
        }

        // An empty degree box is sent as 0.
        var resp = await ApiClient.Instance.UpdateAttendanceAsync(_rec.Id, type, _degree.Value ?? 0, notes, SelectedDate());
        // On success the dialog closes with true, so the caller can tell a saved edit apart from a
        // cancel.
        if (resp.IsSuccessStatusCode) { Close(true); return; }

        var owner = TopLevel.GetTopLevel(this) as Window;
        // On failure the dialog stays open with its edits after the message, so the user can try
        // again.
        if (owner != null) await new ConfirmDialog("تعذّر", "تعذّر حفظ التعديل.", "حسناً", false).ShowDialog<bool>(owner);
    }

    // ---- helpers ----
    private static string? Sel(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Content as string;
    /// <summary>
    /// Matches an item by its text; when nothing matches, the selection stays unchanged.
    /// </summary>
    private static void SelectText(ComboBox c, string val) =>
        c.SelectedItem = c.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Content! == val) ?? c.SelectedItem;
    private static int TagOf(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Tag is int t ? t : 1;
    private static void SelectTag(ComboBox c, int tag) =>
        c.SelectedItem = c.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag! == tag) ?? c.Items.Cast<ComboBoxItem>().FirstOrDefault();

    /// <summary>
    /// Looks up a theme brush by key and uses gray when the key is missing or is not a brush.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;

    private static ComboBox NumCombo(int from, int to)
    {
        var c = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder")
        };
        for (int n = from; n <= to; n++)
            c.Items.Add(new ComboBoxItem { Content = Ar.Num(n), Tag = n });
        c.SelectedIndex = 0;
        return c;
    }

    /// <summary>
    /// Builds a text-only combo box and preselects its first item, so `Sel` returns a value even if
    /// the user never touches it.
    /// </summary>
    private static ComboBox TextCombo(params string[] items)
    {
        var c = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder")
        };
        foreach (var it in items)
            c.Items.Add(new ComboBoxItem { Content = it });
        c.SelectedIndex = 0;
        return c;
    }

    /// <summary>
    /// Wraps a label and its control in one panel; the panel is returned so that setting
    /// `IsVisible` hides the label together with the control.
    /// </summary>
    private static Control Field(string label, Control c)
    {
        var sp = new StackPanel { Spacing = 3 };
        sp.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
        sp.Children.Add(c);
        return sp;
    }

    /// <summary>
    /// Builds button content with an icon and a label side by side, both centred vertically.
    /// </summary>
    private static Control IconText(MaterialIconKind kind, string text, double size, IBrush brush)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new Material.Icons.Avalonia.MaterialIcon
        {
            Kind = kind, Width = size, Height = size, Foreground = brush, VerticalAlignment = VerticalAlignment.Center
        });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }
}
