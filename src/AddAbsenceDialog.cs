/*
 * Builds a right-to-left modal form that records one absence for a whole set of already-chosen
 * students, or hands those students to the parent-message screen. The constructor lays out every
 * control in code and starts loading the violation list from the API without waiting for it.
 * Picking a violation copies its degree into the editable degree box. Choosing the second day type
 * reveals a checklist of periods. On add, the form's values are folded into one violation name,
 * one degree and one notes string, and the same triple is sent for every student in a single batch
 * call. The dialog closes with true only when that call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;
using MidaLix.Views;

namespace MidaLix.Views
{
    /// <summary>Add-absence modal dialog.</summary>
    public partial class AddAbsenceDialog : FormDialog
    {
        /// <summary>
        /// The caller's list, kept as given. Its count is shown in the subtitle, and each entry
        /// yields one row in the batch save.
        /// </summary>
        private readonly List<(int id, string name, string parentMobile)> _students;
        private readonly UmAlQuraCalendar _hijri = new();

        private ComboBox _excuse = null!, _dayType = null!, _violation = null!;
        private HijriDatePopover _date = null!;
        private TextBox _degree = null!, _notes = null!;
        private List<ViolationDto> _violations = new();
        private Control _periodsField = null!;

        /// <summary>
        /// Ten period labels, one check box per label, in this order.
        /// </summary>
        internal static readonly string[] Periods = {
            "الحصة الأولي","الحصة الثانية","الحصة الثالثة","الحصة الرابعة","الحصة الخامسة",
            "الحصة السادسة","الحصة السابعة","الحصة الثامنة","الحصة التاسعة","الحصة العاشرة" };
        /// <summary>
        /// Filled in the same order as Periods. AddAbsence reads each checked box's Tag as a
        /// string, so every box must carry a string Tag.
        /// </summary>
        private readonly List<CheckBox> _periodChecks = new();

        public AddAbsenceDialog(List<(int id, string name, string parentMobile)> students)
        {
            _students = students;
            Title = "اضافة الغياب";
            Width = 440; SizeToContent = SizeToContent.Height; CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft; FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik"); FontSize = 13;
            Background = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            WindowDecorations = WindowDecorations.None;

            var c = new StackPanel { Margin = new Thickness(24, 20), Spacing = 10 };
            c.Children.Add(new TextBlock { Text = "اضافة الغياب", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
            c.Children.Add(new TextBlock { Text = $"للطلاب المحددين: {Ar.Num(_students.Count)}", FontSize = 13.5, Foreground = Tok("TextMuted") });

            // Date — custom calendar popup.
            _date = new HijriDatePopover(DateTime.Today) { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Right };
            c.Children.Add(Field("التاريخ", _date));

            // Excuse / day type
            _excuse = TextCombo("بدون عذر", "بعذر"); c.Children.Add(Field("نوع العذر", _excuse));
            _dayType = TextCombo("يوم كامل", "حصة"); c.Children.Add(Field("نوع الغياب", _dayType));

            // Periods checklist — shown only for "حصة".
            var grid = new WrapPanel();
            foreach (var p in Periods)
            {
                // Only the inner check box `chk` is kept for reading; `cb` is the labelled wrapper
                // placed in the wrap panel.
                var cb = Ui.LabeledCheck(p, false, out var chk, 130);
                cb.Margin = new Thickness(0, 0, 10, 2);
                _periodChecks.Add(chk); grid.Children.Add(cb);
            }
            var periodsHost = new Border { Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8), Child = grid };
            // Hidden at first because the day-type combo starts on its first option, a full day.
            _periodsField = Field("الحصص", periodsHost); _periodsField.IsVisible = false;
            c.Children.Add(_periodsField);
            // Compares the selected item's text, so this check and the one in AddAbsence must
            // match the second TextCombo label exactly.
            _dayType.SelectionChanged += (_, _) => _periodsField.IsVisible = Sel(_dayType) == "حصة";

            // Violation combo — filled from API; "غياب عن حصة" (deg 0) comes first.
            _violation = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
            // Copies the violation's degree into the degree box, and the user can still edit it
            // afterwards.
            _violation.SelectionChanged += (_, _) =>
            {
                // Only decimal tags are copied. This is why the fixed first item uses 0m and not
                // 0. Formatting with "0.##" turns 1.50 into "1.5" and 2 into "2".
                if (_violation.SelectedItem is ComboBoxItem it && it.Tag is decimal deg) _degree.Text = deg.ToString("0.##");
            };
            c.Children.Add(Field("المخالفة", _violation));

            _degree = new TextBox { Text = "0", Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
            c.Children.Add(Field("درجة الخصم", _degree));

            _notes = new TextBox { MinHeight = 70, CornerRadius = new CornerRadius(10), FontSize = 13.5, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
            c.Children.Add(Field("ملاحظات", _notes));

            // Actions: add, send message, exit.
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
            var btnAdd = new Button { Classes = { "primary" }, Height = 44, Content = IconText(MaterialIconKind.AccountCheck, "اضافة الغياب", 16, Brushes.White), Padding = new Thickness(16, 0) };
            btnAdd.Click += async (_, _) => await AddAbsence();
            var btnMsg = new Button { Classes = { "secondary" }, Height = 44, Content = IconText(MaterialIconKind.MessageTextOutline, "ارسال", 16, Tok("TextSecondary")), Padding = new Thickness(14, 0) };
            btnMsg.Click += (_, _) => SendToParents();
            var btnExit = new Button { Content = "خروج", Classes = { "secondary" }, Height = 44, Padding = new Thickness(14, 0) };
            btnExit.Click += (_, _) => Close(false);
            actions.Children.Add(btnAdd); actions.Children.Add(btnMsg); actions.Children.Add(btnExit);
            c.Children.Add(actions);

            KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(false); };
            var card = new Border { Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16), BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"), Child = new ScrollViewer { Content = c } };
            Content = card;

            // Started last, after `_degree` exists, because setting SelectedIndex inside
            // LoadViolations raises the handler above, which writes to `_degree`. The violation
            // combo stays empty until the call returns.
            _ = LoadViolations();
        }

        /// <summary>Demo only: reveals the periods checklist.</summary>
        public void RevealPeriodsDemo() { _dayType.SelectedIndex = 1; }

        /// <summary>
        /// Clears any earlier items, then puts a fixed zero-degree entry first and one entry per
        /// fetched violation after it. Selecting index 0 resets the degree box to "0".
        /// </summary>
        private async Task LoadViolations()
        {
            _violations = await Services.ApiClient.Instance.GetViolationsAsync("absence");
            _violation.Items.Clear();
            _violation.Items.Add(new ComboBoxItem { Content = "غياب عن حصة", Tag = 0m });
            foreach (var v in _violations) _violation.Items.Add(new ComboBoxItem { Content = v.Name, Tag = v.Degree });
            _violation.SelectedIndex = 0;
        }

        /// <summary>
        /// Falls back to today when the popover has no value.
        /// </summary>
        private DateTime SelectedDate() => _date.ValueOrToday;

        /// <summary>Hands the selected students to the main window's send screen (FormDialog.SendToParents).</summary>
        private void SendToParents() => SendToParents(_students.Select(s => (s.name, (string?)s.parentMobile)), SelectedDate());

        /// <summary>
        /// Checks the period selection first. It then builds one (violation, degree, notes) triple,
        /// saves it for every student in one batch, and reports the outcome in a message box.
        /// </summary>
        private async Task AddAbsence()
        {
            // With no students there is nothing to save, so the dialog closes as cancelled.
            if (_students.Count == 0) { Close(false); return; }
            // If no violation is selected, an empty string is sent as the violation name.
            var violation = (_violation.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            // The text is normalised by Ar.Digits before parsing. If parsing fails, TryParse
            // leaves `degree` at 0, so a bad entry is saved as zero and raises no error.
            decimal.TryParse(Ar.Digits(_degree.Text), out var degree);

            string? periods = null;
            if (Sel(_dayType) == "حصة")
            {
                // Checked periods are joined in Periods order with an Arabic comma. For example,
                // ticking the first and third periods gives their two labels separated by "، ".
                periods = string.Join("، ", _periodChecks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!));
                // Choosing per-period absence with no period ticked blocks the save. The message
                // box is shown and the dialog stays open without calling the API.
                if (string.IsNullOrEmpty(periods))
                {
                    var pw = TopLevel.GetTopLevel(this) as Window;
                    if (pw is not null) await new ConfirmDialog("الحصص", "يرجى تحديد الحصص.", "حسناً", danger: false, cancelText: "إلغاء").ShowDialog<bool>(pw);
                    return;
                }
                periods = "الحصص: " + periods;
            }
            // Null or blank parts are dropped before joining with " — ". A full-day absence with
            // no period list and empty notes becomes just the excuse text and the day-type text.
            var notes = string.Join(" — ", new[] { Sel(_excuse), Sel(_dayType), periods, _notes.Text?.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));
            var date = SelectedDate();
            // Every student gets the same violation, degree and notes; only the id differs.
            var students = _students.Select(s => (s.id, violation, degree, notes));
            var res = await Services.ApiClient.Instance.SaveAbsenceBatchAsync(date, students);
            var win = TopLevel.GetTopLevel(this) as Window;
            if (win is not null)
                await new ConfirmDialog(res.IsSuccessStatusCode ? "تمت الإضافة ✓" : "تعذّر",
                    res.IsSuccessStatusCode ? $"تم تسجيل الغياب لـ {Ar.Num(_students.Count)} طالباً." : "تعذّر تسجيل الغياب.",
                    "حسناً", danger: false, cancelText: "إلغاء").ShowDialog<bool>(win);
            // On failure the dialog stays open with its inputs intact, so the user can try again.
            if (res.IsSuccessStatusCode) Close(true);
        }

        /// <summary>
        /// Gives 1 when nothing is selected or the tag isn't an int. NumCombo items carry int tags.
        /// </summary>
        private static int TagOf(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Tag is int t ? t : 1;
        /// <summary>
        /// Null when nothing is selected, which the notes join then drops.
        /// </summary>
        private static string? Sel(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Content?.ToString();

        /// <summary>
        /// Gray is used when the resource is missing or isn't a brush. This requires a running
        /// Application.
        /// </summary>
        private static IBrush Tok(string k) => (Application.Current!.FindResource(k) as IBrush) ?? Brushes.Gray;

        private static ComboBox NumCombo(int from, int to)
        {
            var cb = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
            // Both bounds are included: from 1 to 3 gives three items tagged 1, 2 and 3, each
            // shown through Ar.Num.
            for (int v = from; v <= to; v++) cb.Items.Add(new ComboBoxItem { Content = Ar.Num(v), Tag = v });
            cb.SelectedIndex = 0; return cb;
        }
        private static ComboBox TextCombo(params string[] items)
        {
            var cb = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
            foreach (var i in items) cb.Items.Add(new ComboBoxItem { Content = i });
            cb.SelectedIndex = 0; return cb;
        }
        /// <summary>
        /// Stacks a small label above the given control. Every form row uses this.
        /// </summary>
        private static Control Field(string label, Control c)
        {
            var sp = new StackPanel { Spacing = 3 };
            sp.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
            sp.Children.Add(c);
            return sp;
        }
        /// <summary>
        /// An icon of the given size and brush, followed by the text, for button content.
        /// </summary>
        private static Control IconText(MaterialIconKind kind, string text, double size, IBrush brush) => new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
            Children = { new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = brush, VerticalAlignment = VerticalAlignment.Center }, new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center } }
        };
    }
}
