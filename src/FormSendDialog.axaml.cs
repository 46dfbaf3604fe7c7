/*
 * A dialog for sending one form: the user chooses all students or a single class, picks WhatsApp
 * or SMS, and edits a message that must contain {link}. The constructor builds the whole UI in
 * code and then starts Init without waiting for it. Init fills the class list and then loads
 * recipients, and every class change reloads them too. LoadRecipients keeps only students with a
 * mobile number, and a sequence counter discards replies that are no longer current. DoSend checks
 * the input, calls SendFormAsync and closes with true on success; Cancel or Escape closes with
 * false.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;

namespace MidaLix.Views;

/// إرسال نموذج لولي أمر/لطلاب صف، عبر واتساب أو رسالة قصيرة.
public class FormSendDialog : Window
{
    private readonly int _formId;
    private readonly ComboBox _class;
    private readonly ComboBox _channel;
    private readonly TextBox _msg;
    private readonly TextBlock _count;
    private readonly TextBlock _status;
    private readonly Button _send;
    private List<ClassDto> _classes = new();
    /// <summary>
    /// Holds only students whose Mobile is not blank; DoSend reads this list and sends nothing if
    /// it is empty.
    /// </summary>
    private List<StudentDto> _recipients = new();
    /// <summary>
    /// Each LoadRecipients call takes the next number. If call 1 gets 1 and call 2 gets 2, then
    /// when call 1's reply arrives _loadSeq is already 2, so that reply is dropped.
    /// </summary>
    private int _loadSeq;

    public FormSendDialog(int formId, string title)
    {
        _formId = formId;
        Title = "إرسال النموذج";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brush.Parse("#f7f8fa");
        WindowDecorations = WindowDecorations.None;

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(Lbl("المستلمون"));
        _class = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 34, VerticalContentAlignment = VerticalAlignment.Center };
        // A null Tag means no class filter, and it reaches GetStudentsAsync as classId null. The
        // Tag is boxed as int? so the cast in LoadRecipients works for every item.
        _class.Items.Add(new ComboBoxItem { Content = "كل الطلاب", Tag = (int?)null });
        _class.SelectedIndex = 0;
        // Also fires when a class is picked before Init has finished, so LoadRecipients can run
        // twice; only the reply of the latest call updates _recipients and the count.
        _class.SelectionChanged += async (_, _) => await LoadRecipients();
        body.Children.Add(_class);
        _count = new TextBlock { FontSize = 12, Foreground = Brush.Parse("#2f6fed") };
        body.Children.Add(_count);

        body.Children.Add(Lbl("القناة"));
        _channel = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 34, VerticalContentAlignment = VerticalAlignment.Center };
        // These Tag strings are the channel values passed to SendFormAsync.
        _channel.Items.Add(new ComboBoxItem { Content = "واتساب", Tag = "whatsapp" });
        _channel.Items.Add(new ComboBoxItem { Content = "رسالة قصيرة (SMS)", Tag = "sms" });
        _channel.SelectedIndex = 0;
        body.Children.Add(_channel);

        body.Children.Add(Lbl("نص الرسالة (يجب أن يحوي {link} لمكان الرابط)"));
        // The default text already contains the title and {link}, so it passes DoSend's check
        // without edits.
        _msg = new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 70, Text = "عزيزي ولي الأمر، يرجى تعبئة النموذج: " + title + "\n{link}" };
        body.Children.Add(_msg);

        _status = new TextBlock { FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        body.Children.Add(_status);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        _send = new Button { Classes = { "cta" }, Content = "إرسال" };
        _send.Click += async (_, _) => await DoSend();
        var cancel = new Button { Content = "إلغاء", Padding = new Avalonia.Thickness(16, 9), Background = Brushes.White, BorderBrush = Brush.Parse("#e9ebef"), BorderThickness = new Avalonia.Thickness(1) };
        cancel.Click += (_, _) => Close(false);
        actions.Children.Add(_send); actions.Children.Add(cancel);

        var root = new StackPanel { Margin = new Avalonia.Thickness(22, 20), Spacing = 14 };
        root.Children.Add(new TextBlock { Text = "إرسال النموذج", FontSize = 16, FontWeight = FontWeight.Bold });
        root.Children.Add(new Avalonia.Controls.Border { Background = Brushes.White, BorderBrush = Brush.Parse("#e9ebef"), BorderThickness = new Avalonia.Thickness(1), Padding = new Avalonia.Thickness(16), Child = body });
        root.Children.Add(actions);
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(false); };
        Content = new Avalonia.Controls.Border { Background = Brush.Parse("#9aa4b2"), BorderThickness = new Avalonia.Thickness(3), Child = new ScrollViewer { Content = root } };
        // The constructor does not wait here, so class entries and the recipient count appear
        // after the window has been built.
        _ = Init();
    }

    private async Task Init()
    {
        _classes = await ApiClient.Instance.GetClassesAsync();
        // Classes are appended after the "all students" item, so index 0 still means no filter.
        foreach (var c in _classes) _class.Items.Add(new ComboBoxItem { Content = c.Name, Tag = (int?)c.Id });
        await LoadRecipients();
    }

    private async Task LoadRecipients()
    {
        int seq = ++_loadSeq;
        // If nothing is selected, cid is null and all students are loaded.
        int? cid = (_class.SelectedItem as ComboBoxItem)?.Tag as int?;
        var students = await ApiClient.Instance.GetStudentsAsync(classId: cid);
        if (seq != _loadSeq) return;
        _recipients = students.Where(s => !string.IsNullOrWhiteSpace(s.Mobile)).ToList();
        // With 30 students of whom 25 have a mobile, this reports 25 recipients out of 30.
        _count.Text = $"سيُرسَل إلى {Ar.Num(_recipients.Count)} ولي أمر (لديهم جوال) من {Ar.Num(students.Count)} طالب.";
    }

    private async Task DoSend()
    {
        // Both checks run before the button is disabled, so a failed check leaves the dialog
        // usable.
        if (_recipients.Count == 0) { Show("لا يوجد مستلمون بجوال.", true); return; }
        var msg = _msg.Text ?? "";
        // The check is a case-sensitive match on the exact text {link}.
        if (!msg.Contains("{link}")) { Show("أضِف {link} في نص الرسالة لمكان الرابط.", true); return; }
        // Disabling the button stops a second send while the request is pending.
        _send.IsEnabled = false;
        Show("جارٍ الإرسال…", false);
        // If no channel item is selected, the send uses whatsapp.
        string channel = (_channel.SelectedItem as ComboBoxItem)?.Tag as string ?? "whatsapp";
        var targets = _recipients.Select(s => (student: (int?)s.Id, name: s.Name, mobile: s.Mobile));
        int sent = await ApiClient.Instance.SendFormAsync(_formId, channel, null, msg, targets);
        // Only a negative count counts as failure; zero or more closes the dialog with true.
        if (sent < 0) { Show("تعذّر الإرسال.", true); _send.IsEnabled = true; return; }
        Close(true);
    }

    private void Show(string m, bool err) { _status.IsVisible = true; _status.Text = m; _status.Foreground = Brush.Parse(err ? "#c0494a" : "#5b6472"); }
    private static TextBlock Lbl(string t) => new() { Text = t, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#535760") };
}
