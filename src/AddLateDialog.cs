/*
 * A modal form records lateness for a fixed list of students. The constructor builds every input,
 * then starts loading the "late" violation list from ApiClient without waiting for it. Picking a
 * violation fills the deduction degree from that violation's tag and shows or hides the period
 * field. AddLate folds excuse, period, minutes and free notes into one notes string. It then sends
 * one batch with an identical entry for every student, and closes with true only when the server
 * reports success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;

namespace MidaLix.Views
{
    /// <summary>«اضافة التأخير» — date (hijri), excuse type, violation
    /// picker with "الحصة" revealed only for the period variants,
    /// minutes with the late-time calculator, degree auto-filled from
    /// the violation, notes. Adds one violation per selected student
    /// in one batch.</summary>
    public partial class AddLateDialog : FormDialog
    {
        /// <summary>
        /// Each tuple is id, display name and mobile; the id goes into the batch and the name and
        /// mobile go to SendToParents.
        /// </summary>
        private readonly List<(int id, string name, string mobile)> _students;
        private readonly System.Globalization.UmAlQuraCalendar _hijri = new();

        private ComboBox _excuse, _violation, _period;
        private HijriDatePopover _date;
        private Control _periodField;
        private TextBox _minutes, _degree, _notes;
        private List<ViolationDto> _violations = new();

        public AddLateDialog(List<(int, string, string)> students)
        {
            // The caller's list reference is stored as is, so the count shown in the heading and
            // the batch size both come from this same list.
            _students = students;
            Title = "اضافة التأخير";
            Width = 440;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
            FontSize = 13;
            Background = Brushes.Transparent;
            // The window itself is transparent and borderless; the Border assigned to Content
            // draws the visible card, and its 16-unit margin leaves room for the drop shadow.
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            WindowDecorations = WindowDecorations.None;

            var c = new StackPanel { Margin = new Thickness(24, 20), Spacing = 10 };
            c.Children.Add(new TextBlock { Text = "اضافة التأخير", FontSize = 19,
                FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
            c.Children.Add(new TextBlock { Text = "للطلاب المحددين: " + Ar.Num(_students.Count),
                FontSize = 13.5, Foreground = Tok("TextMuted") });

            _date = new HijriDatePopover(DateTime.Today, false) { HorizontalAlignment = HorizontalAlignment.Stretch,
                                                            HorizontalContentAlignment = HorizontalAlignment.Right };
            c.Children.Add(Field("التاريخ", _date));

            _excuse = TextCombo("بدون عذر", "بعذر");
            c.Children.Add(Field("نوع العذر", _excuse));

            _violation = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44,
                CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
                Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
            // This handler only fires once LoadViolations has filled the list, by which time
            // _degree and _periodField have been assigned further down the constructor.
            _violation.SelectionChanged += (_, _) =>
            {
                // Tag holds the violation's decimal Degree, and the "0.##" format drops trailing
                // zeros, so 1.50 shows as "1.5" and 2 shows as "2".
                if (_violation.SelectedItem is ComboBoxItem it && it.Tag is decimal d)
                    _degree.Text = d.ToString("0.##");
                // Sel returns null when nothing is selected, hence the empty-string fallback; the
                // period field is shown only for violations whose name contains "حصة".
                _periodField.IsVisible = (Sel(_violation) ?? "").Contains("حصة");
            };
            c.Children.Add(Field("نوع التأخير", _violation));

            // The period choices are the same list the absence dialog uses, so both dialogs offer
            // identical periods.
            _period = TextCombo(AddAbsenceDialog.Periods);
            _periodField = Field("الحصة", _period);
            // The field starts hidden and is revealed only by the violation handler above.
            _periodField.IsVisible = false;
            c.Children.Add(_periodField);

            _minutes = new TextBox { Text = "", Watermark = "عدد الدقائق", Height = 44, CornerRadius = new CornerRadius(10),
                FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
                Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
            var calc = new Button { Classes = { "primary" }, Height = 44, Margin = new Thickness(8, 0, 0, 0),
                Content = IconText(Material.Icons.MaterialIconKind.Clock, "احسب", 16, Brushes.White) };
            calc.Click += async (_, _) =>
            {
                // A null result from the calculator leaves the minutes text untouched; only an int
                // overwrites it.
                if (TopLevel.GetTopLevel(this) is Window w &&
                    await new LateCalcDialog().ShowDialog<int?>(w) is int m) _minutes.Text = m.ToString();
            };
            var minRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(_minutes, 0); Grid.SetColumn(calc, 1);
            minRow.Children.Add(_minutes); minRow.Children.Add(calc);
            c.Children.Add(Field("مدة التأخير (بالدقائق)", minRow));

            _degree = new TextBox { Text = "0", Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
            c.Children.Add(Field("درجة الخصم", _degree));

            _notes = new TextBox { MinHeight = 70, CornerRadius = new CornerRadius(10), FontSize = 13.5,
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top,
                Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
            c.Children.Add(Field("ملاحظات", _notes));

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
            var addBtn = new Button { Classes = { "primary" }, Height = 44,
                Content = IconText(Material.Icons.MaterialIconKind.AccountPlus, "اضافة التأخير", 16, Brushes.White),
                Padding = new Thickness(16, 0) };
            addBtn.Click += async (_, _) => await AddLate();
            var sendBtn = new Button { Classes = { "secondary" }, Height = 44,
                Content = IconText(Material.Icons.MaterialIconKind.Send, "ارسال", 16, Tok("TextSecondary")),
                Padding = new Thickness(14, 0) };
            sendBtn.Click += (_, _) => SendToParents();
            var cancel = new Button { Classes = { "secondary" }, Content = "خروج", Height = 44, Padding = new Thickness(14, 0) };
            // Escape and the exit button both close with false, the same result the caller sees
            // from cancelling.
            cancel.Click += (_, _) => Close(false);
            actions.Children.Add(addBtn);
            actions.Children.Add(sendBtn);
            actions.Children.Add(cancel);
            c.Children.Add(actions);

            KeyDown += (_, e) =>
            {
                if (e.Key == Avalonia.Input.Key.Escape) Close(false);
            };

            Content = new Border
            {
                Background = Brushes.White, BorderBrush = Tok("CardBorder"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
                ClipToBounds = true, Margin = new Thickness(16),
                BoxShadow = Avalonia.Media.BoxShadows.Parse("0 24 70 -12 #59000000"),
                Child = new ScrollViewer { Content = c }
            };

            // The call is not awaited, so the dialog opens at once and the violation combo stays
            // empty until the request returns.
            _ = LoadViolations();
        }

        private async Task LoadViolations()
        {
            _violations = await ApiClient.Instance.GetViolationsAsync("late");
            _violation.Items.Clear();
            foreach (var v in _violations)
                _violation.Items.Add(new ComboBoxItem { Content = v.Name, Tag = v.Degree });
            // Selecting index 0 raises SelectionChanged, which fills the degree and sets the
            // period field's visibility for the first violation.
            if (_violations.Count > 0) _violation.SelectedIndex = 0;
        }

        /// <summary>
        /// Both the batch save and the send screen read the date through here, so they always use
        /// the same value.
        /// </summary>
        private DateTime SelectedDate() => _date.ValueOrToday;

        /// <summary>Hands the selected students to the main window's send screen (FormDialog.SendToParents).</summary>
        private void SendToParents() => SendToParents(_students.Select(s => (s.name, (string?)s.mobile)), SelectedDate());

        private async Task AddLate()
        {
            // With no students there is nothing to save, so the method returns without calling the
            // server or showing a message.
            if (_students.Count == 0) return;
            // If no violation is selected, the batch is sent with an empty violation name.
            var violation = ((_violation.SelectedItem as ComboBoxItem)?.Content?.ToString()) ?? "";
            // A degree that fails to parse after Ar.Digits leaves degree at its default of 0, and
            // the save still goes ahead.
            decimal.TryParse(Ar.Digits(_degree.Text), out var degree);
            string mins = Ar.Digits(_minutes.Text);
            // A period is included only while its field is visible, so a period picked under an
            // earlier violation is dropped.
            string period = _periodField.IsVisible ? Sel(_period) : null;
            // Blank parts are filtered out before joining. For example, "بدون عذر", no period,
            // minutes "15" and empty notes give "بدون عذر — مدة التأخير: 15 دقيقة".
            var noteParts = new[] { Sel(_excuse), period, mins.Length > 0 ? $"مدة التأخير: {mins} دقيقة" : null,
                                    _notes.Text?.Trim() }
                .Where(s => !string.IsNullOrWhiteSpace(s));
            string notes = string.Join(" — ", noteParts);

            var date = SelectedDate();
            // Every student receives the same violation, degree and notes; only the id differs.
            var items = _students.Select(s => (s.id, violation, degree, notes));
            var resp = await ApiClient.Instance.SaveRecordsBatchAsync(date, "late", items);

            // The message box is shown only when a hosting Window is found. It reports either
            // success with the student count or a failure.
            if (TopLevel.GetTopLevel(this) is Window w)
                await new ConfirmDialog(resp.IsSuccessStatusCode ? "تمت الإضافة ✓" : "تعذّر",
                    resp.IsSuccessStatusCode ? $"تم تسجيل التأخير لـ {Ar.Num(_students.Count)} طالباً." : "تعذّر تسجيل التأخير.",
                    "حسناً", false, "إلغاء").ShowDialog<bool>(w);
            // On failure the dialog stays open with its inputs intact, so the user can try again.
            if (resp.IsSuccessStatusCode) Close(true);
        }

        // ── helpers ───────────────────────────────────────────────────

        private static int TagOf(ComboBox c) =>
            (c.SelectedItem as ComboBoxItem)?.Tag is int n ? n : 1;

        /// <summary>
        /// This returns the selected item's text, or null when there is no selection or the item
        /// has no content.
        /// </summary>
        private static string Sel(ComboBox c) =>
            (c.SelectedItem as ComboBoxItem)?.Content?.ToString();

        /// <summary>
        /// Theme brushes are looked up by key, and gray is used when the key is missing or the
        /// resource is not a brush.
        /// </summary>
        private static IBrush Tok(string k) =>
            Application.Current?.FindResource(k) is IBrush b ? b : Brushes.Gray;

        /// <summary>
        /// The first entry is preselected, so a combo built here always has a value until the user
        /// changes it.
        /// </summary>
        private static ComboBox TextCombo(params string[] items)
        {
            var cb = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44,
                CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
                Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
            foreach (var s in items) cb.Items.Add(new ComboBoxItem { Content = s });
            cb.SelectedIndex = 0;
            return cb;
        }

        private static ComboBox NumCombo(int from, int to)
        {
            var cb = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44,
                CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
                Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
            // Items show Ar.Num of each number while Tag keeps the plain int, and both bounds are
            // included.
            for (int n = from; n <= to; n++)
                cb.Items.Add(new ComboBoxItem { Content = Ar.Num(n), Tag = n });
            cb.SelectedIndex = 0;
            return cb;
        }

        /// <summary>
        /// The label sits above the control in its own panel. Returning the panel is what lets the
        /// period row be hidden as a whole.
        /// </summary>
        private static Control Field(string label, Control c)
        {
            var p = new StackPanel { Spacing = 3 };
            p.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold,
                                            Foreground = Tok("TextSecondary") });
            p.Children.Add(c);
            return p;
        }

        /// <summary>
        /// The icon and label share one brush and are centred vertically so they line up inside the
        /// 44-high buttons.
        /// </summary>
        private static Control IconText(Material.Icons.MaterialIconKind kind, string text, double size, IBrush brush)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            p.Children.Add(new Material.Icons.Avalonia.MaterialIcon
                { Kind = kind, Width = size, Height = size, Foreground = brush, VerticalAlignment = VerticalAlignment.Center });
            p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            return p;
        }
    }
}
