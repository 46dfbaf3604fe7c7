/*
 * Builds, entirely in code, a borderless right-to-left dialog for creating a message schedule or
 * editing one passed in as a ScheduleDto. The constructor creates every input and lays them out in
 * a scrolling card. It ties the weekday row's visibility to the frequency choice, and the variable
 * menu inserts tokens at the body's caret. Save closes with true only when name and body are
 * non-blank; cancel, the header close button and Escape close with false. After a true result the
 * caller reads the form through BuildBody, which turns the controls' current state into one
 * anonymous object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

public class ScheduleEditDialog : FormDialog
{
    private readonly TextBox _name, _body;
    private readonly HijriTimePicker _time;
    private readonly ComboBox _kind, _channel, _freq;
    private readonly CheckBox _active;
    /// <summary>
    /// Each weekday check box paired with the day number it stands for; BuildBody reads this list
    /// to build the weekdays string.
    /// </summary>
    private readonly List<(CheckBox c, int day)> _wd = new();
    private readonly StackPanel _wdRow;

    /// <summary>
    /// Handle from Modal.AttachScrim while the dialog is open; the Closed handler disposes it and
    /// sets it back to null.
    /// </summary>
    IDisposable? _scrim;
    public ScheduleEditDialog(ScheduleDto? existing = null)
    {
        // A null existing means a new schedule, so both the title and every default below depend
        // on it.
        Title = existing == null ? "إضافة جدولة" : "تعديل جدولة";
        Width = 520; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        // The window itself is transparent and has no system decorations, so only the rounded
        // shell Border built below is visible.
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var form = new StackPanel { Margin = new Thickness(24, 22), Spacing = 9 };
        form.Children.Add(HeaderWithClose(Title));

        // With no existing schedule the defaults are an empty name, absence, whatsapp, daily and
        // 13:00.
        _name = Tb(existing?.Name ?? "");
        // Each combo item shows a display label and carries the stored value in its Tag; Cb
        // selects the item whose Tag matches the existing value.
        _kind = Cb(new[] { ("إشعار غياب", "absence"), ("إشعار تأخّر", "late"), ("إشعار سلوك", "behavior") }, existing?.Kind ?? "absence");
        _channel = Cb(new[] { ("واتساب", "whatsapp"), ("رسالة قصيرة", "sms") }, existing?.Channel ?? "whatsapp");
        _freq = Cb(new[] { ("يومي", "daily"), ("أسبوعي", "weekly") }, existing?.Frequency ?? "daily");
        _time = new HijriTimePicker(existing?.TimeOfDay ?? "13:00");

        form.Children.Add(Field("اسم الجدولة", _name));

        var g1 = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        Put(g1, 0, Field("النوع", _kind)); Put(g1, 2, Field("القناة", _channel));
        form.Children.Add(g1);

        var g2 = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        Put(g2, 0, Field("التكرار", _freq)); Put(g2, 2, Field("الوقت", _time));
        form.Children.Add(g2);

        // weekday picker (weekly only)
        _wdRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Only five days are offered, numbered 0 to 4; these numbers, not the labels, are what the
        // weekdays string stores.
        var names = new (string, int)[] { ("الأحد", 0), ("الإثنين", 1), ("الثلاثاء", 2), ("الأربعاء", 3), ("الخميس", 4) };
        // Existing weekdays is a comma-separated list of those numbers, so "0,3" pre-checks days 0
        // and 3; empty entries are dropped, so an empty string or a trailing comma checks nothing.
        var selDays = (existing?.Weekdays ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var (label, d) in names) {
            var chk = Ui.LabeledCheck(label, selDays.Contains(d.ToString()), out var cb, null, 12, true);
            _wd.Add((cb, d));
            _wdRow.Children.Add(chk);
        }
        var wdField = Field("أيام الأسبوع", _wdRow);
        form.Children.Add(wdField);
        // The weekday field is shown only while the item tagged weekly is selected.
        _freq.SelectionChanged += (_, _) => wdField.IsVisible = (_freq.SelectedItem as ComboBoxItem)?.Tag as string == "weekly";
        // Cb already set the initial selection before this handler was attached, so the starting
        // visibility must be set by hand.
        wdField.IsVisible = (_freq.SelectedItem as ComboBoxItem)?.Tag as string == "weekly";

        // A new schedule starts with a template that already uses the tokens the variable menu
        // inserts.
        _body = new TextBox
        {
            Text = existing?.Body ?? "عزيزي ولي أمر الطالب {FullName}،\nنفيدكم بغياب ابنكم يوم {dayname} الموافق {date}.\n\nمع تحيات {SchoolName}",
            MinHeight = 110, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"),
            FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Top
        };
        var bodyHeaderRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        bodyHeaderRow.Children.Add(new TextBlock
        {
            Text = "نص الرسالة", FontSize = 13, FontWeight = FontWeight.SemiBold,
            Foreground = Tok("TextSecondary"), VerticalAlignment = VerticalAlignment.Center
        });
        // The variable button sits in the Auto column beside the body label.
        var varBtn = BuildVarButton();
        Put(bodyHeaderRow, 1, varBtn);
        var bodyField = new StackPanel { Spacing = 4 };
        bodyField.Children.Add(bodyHeaderRow);
        bodyField.Children.Add(_body);
        form.Children.Add(bodyField);
        form.Children.Add(new TextBlock
        {
            Text = "الرموز: {FullName} {First} {Class} {Section} {date} {dayname} {Absence_Type} {LateMinutes} {BehaviorDetails} {SchoolRole} {SchoolName}",
            FontSize = 10.5, Foreground = Tok("TextFaint"), TextWrapping = TextWrapping.Wrap
        });

        // New schedules start active.
        form.Children.Add(Ui.LabeledCheck("مُفعّلة", existing?.Active ?? true, out _active, null, 12.5, false));

        var btn = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        var save = new Button { Classes = { "primary" }, Content = IconText(MaterialIconKind.ContentSave, "حفظ", Brushes.White), Height = 44, Padding = new Thickness(18, 0) };
        // If the name or the body is blank, Save does nothing and the dialog stays open with no
        // message.
        save.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(_name.Text) && !string.IsNullOrWhiteSpace(_body.Text)) Close(true); };
        var cancel = new Button { Content = "إلغاء", Classes = { "secondary" }, Height = 44, Padding = new Thickness(16, 0) };
        cancel.Click += (_, _) => Close(false);
        btn.Children.Add(save); btn.Children.Add(cancel);
        form.Children.Add(btn);

        // Escape behaves like cancel and returns false.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(false); };

        // The margin leaves transparent space inside the window where the box shadow can draw, and
        // ClipToBounds keeps the content within the rounded corners.
        var shell = new Border
        {
            Background = Brushes.White,
            BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Margin = new Thickness(16),
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 24 70 -12 #59000000")
        };
        // The form scrolls, so a tall form stays reachable at the fixed width.
        shell.Child = new ScrollViewer { Content = form };
        Content = shell;
        // Owner is checked when the window opens; if there is no owner Window, no scrim is
        // attached.
        Opened += (_, _) => { if (Owner is Window w) _scrim = Modal.AttachScrim(w); };
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
    }

    /// <summary>
    /// Reads the controls at call time. The name is trimmed but the body is not. kind, channel and
    /// frequency come from the selected items' Tags, which Cb always sets. Weekdays are joined in
    /// list order whatever the frequency, so with days 0 and 3 checked the result is "0,3", and
    /// with none checked it is "".
    /// </summary>
    public object BuildBody() => new
    {
        name = _name.Text?.Trim(),
        kind = (_kind.SelectedItem as ComboBoxItem)?.Tag as string,
        channel = (_channel.SelectedItem as ComboBoxItem)?.Tag as string,
        body = _body.Text,
        frequency = (_freq.SelectedItem as ComboBoxItem)?.Tag as string,
        timeOfDay = _time.Get24(),
        weekdays = string.Join(",", _wd.Where(w => w.c.IsChecked == true).Select(w => w.day)),
        active = _active.IsChecked == true
    };

    /// <summary>
    /// Builds the button that opens a flyout menu. Each item inserts its token into the body
    /// through InsertToken, and a separator splits the first seven items from the last five.
    /// </summary>
    private Button BuildVarButton()
    {
        var btn = new Button { Padding = new Thickness(10, 5), FontSize = 11.5, Background = Tok("BrandTint"), Foreground = Tok("BrandPrimary"), BorderBrush = Tok("BrandTintBorderStrong"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Content = VarBtnContent() };
        var flyout = new MenuFlyout();

        // A local helper that captures the flyout, so each item's click handler calls InsertToken
        // with that item's own token.
        void AddMenuItem(string header, string token)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => InsertToken(token);
            flyout.Items.Add(item);
        }

        AddMenuItem("اسم الطالب الكامل", "{FullName}");
        AddMenuItem("الاسم الأول", "{First}");
        AddMenuItem("الصف", "{Class}");
        AddMenuItem("الفصل", "{Section}");
        AddMenuItem("اسم المدرسة", "{SchoolName}");
        AddMenuItem("اليوم", "{dayname}");
        AddMenuItem("التاريخ", "{date}");
        
        flyout.Items.Add(new Separator());
        
        AddMenuItem("نوع الغياب", "{Absence_Type}");
        AddMenuItem("دقائق التأخير", "{LateMinutes}");
        AddMenuItem("المخالفة", "{BehaviorDetails}");
        AddMenuItem("الإجراء المتخذ", "{SchoolRole}");
        AddMenuItem("إجمالي الحسم", "{Total_Alhasm}");

        btn.Flyout = flyout;
        return btn;
    }

    /// <summary>
    /// Inserts at the caret and moves the caret past the token. For example, text "abc" with the
    /// caret at 1 and token "{First}" gives "a{First}bc" with the caret at 8.
    /// </summary>
    private void InsertToken(string token)
    {
        var text = _body.Text ?? "";
        // Clamping keeps Insert from throwing if the caret index lies outside the current text; a
        // null Text is treated as empty.
        var idx = Math.Clamp(_body.CaretIndex, 0, text.Length);
        _body.Text = text.Insert(idx, token);
        _body.CaretIndex = idx + token.Length;
        // Focus returns to the body so the user can keep typing at the new caret position.
        _body.Focus();
    }

    private static TextBox Tb(string t) => new() { Text = t, Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// FindIndex returns -1 for an unknown value, so Math.Max falls back to the first item. For
    /// example, "email" on the channel list selects whatsapp.
    /// </summary>
    private static ComboBox Cb((string t, string v)[] items, string sel) { var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center }; foreach (var (t, v) in items) c.Items.Add(new ComboBoxItem { Content = t, Tag = v }); c.SelectedIndex = Math.Max(0, Array.FindIndex(items, x => x.v == sel)); return c; }
    private static Control Field(string label, Control c) { var sp = new StackPanel { Spacing = 4 }; sp.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") }); sp.Children.Add(c); return sp; }
    private static void Put(Grid g, int col, Control c) { Grid.SetColumn(c, col); g.Children.Add(c); }
    /// <summary>
    /// Looks up a brush in the application resources and uses gray if there is no application, no
    /// such key, or the resource is not a brush.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;
    /// <summary>
    /// A two-column header: the title takes the star column and a 32-pixel close button in the Auto
    /// column closes with false.
    /// </summary>
    private Control HeaderWithClose(string title)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        g.Children.Add(new TextBlock { Text = title, FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
        var x = new Button { Width = 32, Height = 32, CornerRadius = new CornerRadius(8), Background = Tok("InputBg"), BorderThickness = new Thickness(0), Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 17, Height = 17, Foreground = Tok("TextSecondary") } };
        x.Click += (_, _) => Close(false);
        Grid.SetColumn(x, 1);
        g.Children.Add(x);
        return g;
    }
    /// <summary>
    /// Icon and label side by side, used for the Save button content.
    /// </summary>
    private static Control IconText(MaterialIconKind kind, string text, IBrush iconBrush)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        s.Children.Add(new MaterialIcon { Kind = kind, Width = 15, Height = 15, Foreground = iconBrush, VerticalAlignment = VerticalAlignment.Center });
        s.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return s;
    }

    /// <summary>
    /// Lightning icon, label and chevron-down icon, used as the variable button's content.
    /// </summary>
    private static Control VarBtnContent()
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        s.Children.Add(new MaterialIcon { Kind = MaterialIconKind.LightningBolt, Width = 15, Height = 15, Foreground = Tok("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center });
        s.Children.Add(new TextBlock { Text = "إدراج متغير", VerticalAlignment = VerticalAlignment.Center });
        s.Children.Add(new MaterialIcon { Kind = MaterialIconKind.ChevronDown, Width = 14, Height = 14, Foreground = Tok("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center });
        return s;
    }
}
