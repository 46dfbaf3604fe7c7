/*
 * Builds a right-to-left modal form for creating or editing a custom message schedule, and turns
 * the form's state into a request object. The constructor lays out every control, seeds them from
 * an optional existing schedule, and wires the handlers. Recipients and explicit dates are held in
 * the lists _recipients and _dates rather than in controls, and every change to them is followed
 * by RenderRecipients or RenderDates, which rebuild their chips from scratch. Choosing a frequency
 * shows only the matching weekday or date section through SyncFreqUI. Save closes with true only
 * when the form passes its checks, and BuildBody then reads the current control values into an
 * anonymous object.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

/// Dialog for creating/editing a custom message schedule.
public class CustomScheduleDialog : FormDialog
{
    private readonly TextBox _name, _body;
    private readonly HijriTimePicker _time;
    private readonly ComboBox _channel, _freq;
    private readonly CheckBox _active;
    /// <summary>
    /// Each weekday checkbox paired with the number it stands for. The numbers run from 0 to 6 in
    /// display order, and BuildBody joins the checked ones.
    /// </summary>
    private readonly List<(CheckBox cb, int day)> _wd = new();
    /// <summary>
    /// These are the labelled wrappers for the weekday and date sections. SyncFreqUI toggles their
    /// visibility as a whole, so the label hides along with the inputs.
    /// </summary>
    private readonly Control _wdField, _datesField;
    private readonly HijriDatePicker _datePick = new();
    private readonly StackPanel _datesWrap = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly StackPanel _recipWrap = new();
    private readonly TextBlock _recipCount = new() { FontSize = 11.5, Foreground = Tok("TextFaint") };
    private IDisposable? _scrim;
    /// <summary>
    /// The dates are kept as invariant yyyy-MM-dd strings. These strings are fixed width and zero
    /// padded, so sorting them as plain text also sorts them by calendar date.
    /// </summary>
    private readonly List<string> _dates = new();                 // dates mode (YYYY-MM-DD)
    /// <summary>
    /// Holds the working recipient list that the picker merges, the chips remove from, and
    /// BuildBody sends. Save refuses to close while this list is empty.
    /// </summary>
    private List<ScheduleRecipientDto> _recipients = new();

    public CustomScheduleDialog(ScheduleDto? existing = null)
    {
        Title = existing is null ? "إضافة جدولة رسالة مخصّصة" : "تعديل جدولة رسالة مخصّصة";
        // The window width is fixed and its height follows the content, so the dialog grows or
        // shrinks as recipient and date chips wrap onto new lines.
        Width = 560; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik"); FontSize = 13;
        // The window is transparent and has no system frame. The visible dialog is the rounded
        // card built further down, and its outer margin leaves room inside the window for the
        // card's shadow.
        Background = Brushes.Transparent; TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var panel = new StackPanel { Margin = new Thickness(24, 22), Spacing = 9 };
        panel.Children.Add(HeaderWithClose(Title!));

        _name = new TextBox { Text = existing?.Name ?? "", Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
        _channel = Cb(new[] { ("واتساب", "whatsapp"), ("رسالة قصيرة", "sms") }, existing?.Channel ?? "whatsapp");
        // Each item's Tag holds the value that gets stored. SyncFreqUI and BuildBody compare these
        // tags, not the displayed text.
        _freq = Cb(new[] { ("يومي", "daily"), ("أسبوعي (أيام محددة)", "weekly"), ("تواريخ محددة", "dates") }, existing?.Frequency ?? "daily");
        _time = new HijriTimePicker(existing?.TimeOfDay ?? "13:00");

        panel.Children.Add(Field("اسم الجدولة", _name));
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        Put(row, 0, Field("القناة", _channel)); Put(row, 2, Field("الوقت", _time));
        panel.Children.Add(row);

        // recipients
        var recHead = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var recTitle = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        recTitle.Children.Add(new TextBlock { Text = "المستلِمون", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary"), VerticalAlignment = VerticalAlignment.Center });
        recTitle.Children.Add(_recipCount);
        recHead.Children.Add(recTitle);
        var addBtns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Left };
        addBtns.Children.Add(AddBtn(MaterialIconKind.AccountGroup, "مجموعات", "group"));
        addBtns.Children.Add(AddBtn(MaterialIconKind.AccountMultipleOutline, "طلاب", "student"));
        addBtns.Children.Add(AddBtn(MaterialIconKind.SchoolOutline, "معلمون", "teacher"));
        Put(recHead, 1, addBtns);
        panel.Children.Add(recHead);
        var recBox = new Border { Background = Tok("SubBg"), BorderBrush = Tok("RowDivider"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(9), MinHeight = 46, Child = _recipWrap };
        panel.Children.Add(recBox);

        panel.Children.Add(Field("التكرار", _freq));

        // weekdays (weekly)
        var wdPnl = new WrapPanel();
        var days = new (string, int)[] { ("الأحد", 0), ("الإثنين", 1), ("الثلاثاء", 2), ("الأربعاء", 3), ("الخميس", 4), ("الجمعة", 5), ("السبت", 6) };
        // The stored weekdays are a comma-joined list of numbers, and empty parts are dropped. For
        // example, "1,3" checks the boxes tagged 1 and 3, and a null or empty value leaves every
        // box unchecked.
        var selWd = (existing?.Weekdays ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var (n, val) in days)
        {
            // The number is compared as text against the split parts, so a box is checked only
            // when its exact digit appears as its own entry.
            var c = Ui.LabeledCheck(n, selWd.Contains(val.ToString()), out var cb, null, 12, true); c.Margin = new Thickness(0, 0, 14, 6);
            _wd.Add((cb, val)); wdPnl.Children.Add(c);
        }
        _wdField = Field("أيام الأسبوع", wdPnl);
        panel.Children.Add(_wdField);

        // dates (dates mode)
        var dateAdd = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        var addDateBtn = new Button { Content = IconText(MaterialIconKind.Plus, "إضافة تاريخ", Tok("BrandPrimary")), FontSize = 11.5, Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(8), Background = Tok("BrandTint"), Foreground = Tok("BrandPrimary"), BorderBrush = Tok("BrandTintBorderStrong"), BorderThickness = new Thickness(1) };
        addDateBtn.Click += (_, _) => AddDate();
        dateAdd.Children.Add(_datePick); dateAdd.Children.Add(addDateBtn);
        var datesStack = new StackPanel { Spacing = 7 }; datesStack.Children.Add(dateAdd); datesStack.Children.Add(new Border { Child = _datesWrap });
        _datesField = Field("التواريخ", datesStack);
        panel.Children.Add(_datesField);
        // Saved dates are loaded as they are, without checking for duplicates. A null or empty
        // value yields no dates.
        foreach (var d in (existing?.Dates ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) _dates.Add(d);
        // The frequency selection was already set inside Cb, before this handler is attached. The
        // explicit SyncFreqUI call is therefore what applies the first visibility state. It has to
        // run after _wdField and _datesField are assigned, because it sets their visibility.
        _freq.SelectionChanged += (_, _) => SyncFreqUI();
        SyncFreqUI();

        // body + variables
        _body = new TextBox { Text = existing?.Body ?? "عزيزنا {FullName}،\n\nمع تحيات {SchoolName}", MinHeight = 100, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Top };
        var rowLbl = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        rowLbl.Children.Add(new TextBlock { Text = "نص الرسالة", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary"), VerticalAlignment = VerticalAlignment.Center });
        Put(rowLbl, 1, BuildVarButton());
        var bodyBox = new StackPanel { Spacing = 4 };
        bodyBox.Children.Add(rowLbl); bodyBox.Children.Add(_body);
        panel.Children.Add(bodyBox);
        panel.Children.Add(new TextBlock { Text = "الرموز: {FullName} {First} {SchoolName} {date} {dayname}", FontSize = 10.5, Foreground = Tok("TextFaint"), TextWrapping = TextWrapping.Wrap });

        panel.Children.Add(Ui.LabeledCheck("مُفعّلة", existing?.Active ?? true, out _active, null, 12.5, false));

        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        var save = new Button { Content = IconText(MaterialIconKind.Check, "حفظ", Brushes.White), Classes = { "primary" }, Height = 44, Padding = new Thickness(18, 0) };
        var cancel = new Button { Content = "إلغاء", Classes = { "secondary" }, Height = 44, Padding = new Thickness(16, 0) };
        // A save only closes the dialog when the name and body contain non-whitespace text and at
        // least one recipient is chosen. Otherwise the click does nothing and shows no message.
        // The weekday and date selections are not checked.
        save.Click += (_, _) => { if (string.IsNullOrWhiteSpace(_name.Text) || string.IsNullOrWhiteSpace(_body.Text) || _recipients.Count == 0) return; Close(true); };
        cancel.Click += (_, _) => Close(false);
        btns.Children.Add(save);
        btns.Children.Add(cancel);
        panel.Children.Add(btns);

        if (existing is not null)
            _recipients = existing.Recipients.Select(r => new ScheduleRecipientDto { Type = r.Type, RefId = r.RefId, Name = r.Name }).ToList();
        // The chips are rendered only after _recipients is filled. Otherwise an edited schedule
        // would first show the empty-state text.
        RenderRecipients();
        RenderDates();

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(false); };
        // The card clips its content to its rounded corners. The ScrollViewer inside it lets a
        // long form scroll instead of running off screen.
        var card = new Border { Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16), BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000") };
        card.Child = new ScrollViewer { Content = panel };
        Content = card;
        Opened += (_, _) =>
        {
            // The scrim is attached only when the owner is a Window. It is stored so the Closed
            // handler can dispose it.
            if (Owner is Window ow) _scrim = Modal.AttachScrim(ow);
        };
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
    }

    /// <summary>
    /// This method reads the live control values, so it reflects whatever the form holds at the
    /// moment it is called. If no frequency is selected, "daily" is used. The name is trimmed but
    /// the body is sent as typed.
    /// </summary>
    public object BuildBody()
    {
        // The weekdays field is filled only in weekly mode and the dates field only in dates mode;
        // in other modes both are null. For example, if boxes 0 and 3 are checked in weekly mode,
        // the weekdays field is "0,3". In weekly mode with no boxes checked, it is an empty string
        // rather than null.
        var freq = (_freq.SelectedItem as ComboBoxItem)?.Tag as string ?? "daily";
        return new
        {
            name = _name.Text?.Trim(), orgType = "custom",
            channel = (_channel.SelectedItem as ComboBoxItem)?.Tag as string,
            body = _body.Text,
            frequency = freq,
            timeOfDay = _time.Get24(),
            weekdays = freq == "weekly" ? string.Join(",", _wd.Where(w => w.cb.IsChecked == true).Select(w => w.day)) : null,
            dates = freq == "dates" ? string.Join(",", _dates) : null,
            active = _active.IsChecked == true,
            recipients = _recipients.Select(r => new { type = r.Type, refId = r.RefId, name = r.Name }).ToList()
        };
    }

    /// Add-group / add-student / add-teacher — opens the picker and merges the result.
    private Button AddBtn(MaterialIconKind icon, string text, string type)
    {
        var btn = new Button
        {
            Content = IconText(icon, text, Tok("BrandPrimary")), FontSize = 11.5, Padding = new Thickness(9, 5),
            CornerRadius = new CornerRadius(8), Background = Tok("BrandTint"), Foreground = Tok("BrandPrimary"),
            BorderBrush = Tok("BrandTintBorderStrong"), BorderThickness = new Thickness(1)
        };
        // The picker is seeded with only the current recipients of this button's type. A null
        // Result leaves the list as it is. Any other result replaces all recipients of that type
        // and keeps the rest. For example, with 2 groups and 3 students, picking 1 student leaves
        // the 2 groups followed by the 1 new student.
        btn.Click += async (_, _) =>
        {
            // The owner window is looked up at click time so the picker can be shown modally over
            // this dialog. Without a Window top level, nothing opens.
            if (TopLevel.GetTopLevel(this) is not Window owner) return;
            var dlg = new RecipientPickerDialog(type, _recipients.Where(r => r.Type == type));
            await dlg.ShowDialog(owner);
            if (dlg.Result is null) return;
            _recipients = _recipients.Where(r => r.Type != type).Concat(dlg.Result).ToList();
            RenderRecipients();
        };
        return btn;
    }

    /// <summary>
    /// The panel is rebuilt from scratch on every call, so it must be called after every change to
    /// _recipients. Both the count label and the chips come from the list.
    /// </summary>
    private void RenderRecipients()
    {
        _recipWrap.Children.Clear();
        if (_recipients.Count == 0)
        {
            _recipWrap.Children.Add(new TextBlock { Text = "لم يُختر مستلِمون بعد. أضف مجموعات أو طلاباً أو معلمين.", FontSize = 12, Foreground = Tok("TextFaint") });
            _recipCount.Text = "";
            return;
        }
        var wrap = new WrapPanel();
        foreach (var r in _recipients)
        {
            (string bg, string fg, MaterialIconKind? ico) = r.Type switch
            {
                "group" => ("#e6f1fb", "#0c447c", (MaterialIconKind?)MaterialIconKind.AccountGroup),
                "teacher" => ("#faeeda", "#633806", MaterialIconKind.SchoolOutline),
                _ => ("#eaf3de", "#27500a", null),
            };
            var chip = new Border { Background = Brush.Parse(bg), CornerRadius = new CornerRadius(8), Padding = new Thickness(9, 4), Margin = new Thickness(0, 0, 6, 6) };
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (ico is { } icoKind) sp.Children.Add(new MaterialIcon { Kind = icoKind, Width = 14, Height = 14, Foreground = Brush.Parse(fg), VerticalAlignment = VerticalAlignment.Center });
            // When a recipient has no name, the chip shows its formatted reference id instead.
            sp.Children.Add(new TextBlock { Text = r.Name ?? Ar.Num(r.RefId), FontSize = 12, Foreground = Brush.Parse(fg), VerticalAlignment = VerticalAlignment.Center });
            var rm = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 12, Height = 12, Foreground = Brush.Parse(fg) }, FontSize = 10, Padding = new Thickness(2, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Brush.Parse(fg) };
            // Each chip keeps its own recipient. Its close button removes that entry from the list
            // and redraws all the chips.
            var captured = r;
            rm.Click += (_, _) => { _recipients.Remove(captured); RenderRecipients(); };
            sp.Children.Add(rm);
            chip.Child = sp;
            wrap.Children.Add(chip);
        }
        _recipWrap.Children.Add(wrap);
        _recipCount.Text = $"— إجمالي {Ar.Num(_recipients.Count)}";
    }

    /// Adds the picked date as a Gregorian YYYY-MM-DD entry, skipping duplicates.
    private void AddDate()
    {
        // The picked date is always stored in the invariant yyyy-MM-dd form, so the stored text
        // does not depend on the current culture. A date that is already in the list is not added
        // again, but the chips are still redrawn.
        var iso = _datePick.GetDate(0, 0).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!_dates.Contains(iso)) _dates.Add(iso);
        RenderDates();
    }

    /// One chip per entry — the Gregorian value stays the data, the chip just labels it.
    private void RenderDates()
    {
        _datesWrap.Children.Clear();
        var wrap = new WrapPanel();
        // The chips are shown in sorted order, but the list itself keeps insertion order, and
        // BuildBody joins it in that order.
        foreach (var d in _dates.OrderBy(x => x))
        {
            var chip = new Border { Background = Tok("BrandTint"), BorderBrush = Tok("BrandTintBorderStrong"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(9, 4), Margin = new Thickness(0, 0, 6, 6) };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // The label is the Hijri form of the stored date. If the string does not parse, the
            // raw stored text is shown as the label.
            var label = DateTime.TryParse(d, out var dt) ? Ui.HijriDate(dt) : d;
            row.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Tok("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center });
            var rm = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 12, Height = 12, Foreground = Tok("BrandPrimary") }, FontSize = 10, Padding = new Thickness(2, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Tok("BrandPrimary") };
            // The close button removes this exact string from the list and redraws the chips.
            var captured = d;
            rm.Click += (_, _) => { _dates.Remove(captured); RenderDates(); };
            row.Children.Add(rm);
            chip.Child = row;
            wrap.Children.Add(chip);
        }
        _datesWrap.Children.Add(wrap);
    }

    private Button BuildVarButton()
    {
        var btn = new Button
        {
            Content = VarBtnContent(), FontSize = 11.5, Padding = new Thickness(10, 5), CornerRadius = new CornerRadius(8),
            Background = Tok("BrandTint"), Foreground = Tok("BrandPrimary"),
            BorderBrush = Tok("BrandTintBorderStrong"), BorderThickness = new Thickness(1)
        };
        var flyout = new MenuFlyout();
        // Each menu item inserts its placeholder token into the body at the caret. These are the
        // same tokens listed in the hint line under the body.
        void Item(string header, string token)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => InsertToken(token);
            flyout.Items.Add(item);
        }
        Item("اسم المستلِم الكامل", "{FullName}");
        Item("الاسم الأول", "{First}");
        Item("اسم المدرسة", "{SchoolName}");
        Item("اليوم", "{dayname}");
        Item("التاريخ", "{date}");
        btn.Flyout = flyout;
        return btn;
    }

    /// Insert `token` at the body caret (replacing any selection), park the caret
    /// right after it, and return keyboard focus to the body so typing continues.
    private void InsertToken(string token)
    {
        // The caret index is clamped because it can fall outside the current text. For example,
        // with text "abc" and the caret at 1, inserting "{First}" gives "a{First}bc" and moves the
        // caret to 8. Any selected text stays in place, because the token is inserted without
        // removing it.
        var text = _body.Text ?? "";
        var idx = Math.Clamp(_body.CaretIndex, 0, text.Length);
        _body.Text = text.Insert(idx, token);
        _body.CaretIndex = idx + token.Length;
        // Focus goes back to the body so the user can keep typing right after the token.
        _body.Focus();
    }

    private static ComboBox Cb((string, string)[] items, string sel)
    {
        var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var (t, tag) in items) c.Items.Add(new ComboBoxItem { Content = t, Tag = tag });
        // FindIndex returns -1 when the saved value matches no tag. Max turns that into 0, so an
        // unknown or null value selects the first item. For example, a saved frequency of
        // "monthly" would show "daily".
        c.SelectedIndex = Math.Max(0, Array.FindIndex(items, x => x.Item2 == sel));
        return c;
    }
    private static Control Field(string label, Control c)
    {
        var p = new StackPanel { Spacing = 4 };
        p.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
        p.Children.Add(c);
        return p;
    }
    private static void Put(Grid g, int col, Control c) { Grid.SetColumn(c, col); g.Children.Add(c); }
    /// <summary>
    /// Looks up a brush resource by key in the application resources. It returns gray when there is
    /// no application, the key is missing, or the resource is not a brush, so the form still draws
    /// in all of those cases.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

    private Control HeaderWithClose(string title)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(new TextBlock { Text = title, FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
        var close = new Button { Width = 32, Height = 32, CornerRadius = new CornerRadius(8), Background = Tok("InputBg"), BorderThickness = new Thickness(0), Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 17, Height = 17, Foreground = Tok("TextSecondary") } };
        // The header's close button closes with false, the same as Cancel and Escape.
        close.Click += (_, _) => Close(false);
        Grid.SetColumn(close, 1);
        row.Children.Add(close);
        return row;
    }

    private static Control IconText(MaterialIconKind kind, string text, IBrush iconBrush)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new MaterialIcon { Kind = kind, Width = 15, Height = 15, Foreground = iconBrush, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    private static Control VarBtnContent()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Plus, Width = 15, Height = 15, Foreground = Tok("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = "إدراج متغير", VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new MaterialIcon { Kind = MaterialIconKind.ChevronDown, Width = 14, Height = 14, Foreground = Tok("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// If no frequency is selected, neither section is shown; daily mode also shows neither.
    /// </summary>
    private void SyncFreqUI()
    {
        var freq = (_freq.SelectedItem as ComboBoxItem)?.Tag as string;
        _wdField.IsVisible = freq == "weekly";
        _datesField.IsVisible = freq == "dates";
    }
    /// <summary>
    /// This handler only calls SyncFreqUI again, so the result is the same as the lambda attached
    /// in the constructor.
    /// </summary>
    private void OnFreqChanged(object? s, SelectionChangedEventArgs e) => SyncFreqUI();
    private void OnAddDate(object? s, RoutedEventArgs e) => AddDate();
    /// <summary>
    /// This applies the same check as the save button: a non-blank name and body and at least one
    /// recipient before closing with true.
    /// </summary>
    private void OnSave(object? s, RoutedEventArgs e) { if (string.IsNullOrWhiteSpace(_name.Text) || string.IsNullOrWhiteSpace(_body.Text) || _recipients.Count == 0) return; Close(true); }
    private void OnCancel(object? s, RoutedEventArgs e) => Close(false);
    private void OnDialogKeyDown(object? s, KeyEventArgs e) { if (e.Key == Key.Escape) Close(false); }
    /// <summary>
    /// This attaches the owner scrim exactly as the Opened lambda does, and the Closed counterpart
    /// below disposes it and clears the field.
    /// </summary>
    private void OnWindowOpened(object? sender, EventArgs e) { if (Owner is Window ow) _scrim = Modal.AttachScrim(ow); }
    private void OnWindowClosed(object? sender, EventArgs e) { _scrim?.Dispose(); _scrim = null; }
}
