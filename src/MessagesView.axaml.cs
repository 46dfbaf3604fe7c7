/*
 * A message-composition screen: it keeps a list of recipients the user can select, lets them
 * choose a channel and an optional template, and shows live character, segment and cost figures.
 * Recipients come either from a list passed to a constructor, all preselected, or from students
 * fetched after login, each with a token dictionary built from class and section lookups. Every
 * change to the text, selection or channel ends in UpdateCounter, and selection changes also
 * refresh the badge and the select-all box through UpdateRecipients. PreviewAndSend validates the
 * input, expands tokens per recipient, asks for confirmation, checks the SMS balance and enqueues
 * the rows through ApiClient. The _suppressAll flag keeps code-driven updates of the select-all
 * box and the channel combo from running their handlers.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// شاشة إنشاء وإرسال الرسائل: يكتب المستخدم النص (مع متغيّرات)، يختار قناة
/// الإرسال (SMS أو واتساب)، يختار المستلمين من قائمة الطلاب، مع معاينة تكلفة فورية.
/// </summary>
public partial class MessagesView : UserControl
{
    /// <summary>
    /// Set true around code that assigns _chkAll.IsChecked or _channelCombo.SelectedIndex, so
    /// OnToggleAll and OnChannelChanged return early. Without it, unchecking one row would uncheck
    /// the select-all box, and OnToggleAll would then deselect every recipient.
    /// </summary>
    private bool _suppressAll;
    private readonly List<Recipient> _recipients = new();
    private List<TemplateDto> _templates = new();
    private string _channel = "whatsapp";
    /// <summary>
    /// Becomes true once the subscription default has been applied or the user picks a channel, so
    /// a later template reload keeps the current channel.
    /// </summary>
    private bool _channelChosen;
    private TextBox _body = null!;
    private TextBlock _count = null!, _cost = null!, _recipBadge = null!;
    private ComboBox _template = null!;
    private ComboBox _channelCombo = null!;
    private CheckBox _chkAll = null!;
    private StackPanel _recipList = null!;

    /// <summary>فئة الجمهور المُرسَلة مع الرسائل.</summary>
    public string Audience { get; set; } = "student";

    /// <summary>
    /// Passing null, rather than an empty sequence, is what makes the constructor fetch students
    /// through LoadRecipientsAsync.
    /// </summary>
    public MessagesView() : this((IEnumerable<(string Name, string Mobile)>?)null) { }

    /// <param name="prefilled">مستلمون مُحدَّدون مسبقاً — اسم + جوال، كلهم مُحدَّدون افتراضياً.</param>
    public MessagesView(IEnumerable<(string Name, string Mobile)>? prefilled)
        : this(prefilled?.Select(p => new ComposeRecipient { Name = p.Name, Mobile = p.Mobile })) { }

    /// <param name="prefilled">مستلمون مُحدَّدون مسبقاً: اسم + جوال + رموز جاهزة
    /// وبيانات السجل المصدر.</param>
    public MessagesView(IEnumerable<ComposeRecipient>? prefilled)
    {
        if (prefilled != null)
        {
            var pre = prefilled.Select(p => new Recipient
            {
                Name = p.Name,
                Mobile = p.Mobile,
                Selected = true,
                Tokens = p.Tokens,
                StudentId = p.StudentId,
                SourceRecordId = p.SourceRecordId,
                SourceRecordDate = p.SourceRecordDate,
                SourceKind = p.SourceKind,
            }).ToList();
            // An empty but non-null sequence leaves the list empty and still counts as prefilled,
            // so no students are fetched.
            if (pre.Count > 0)
            {
                _recipients.Clear();
                _recipients.AddRange(pre);
            }
        }

        InitializeComponent();
        // Controls can only be looked up after InitializeComponent has loaded the markup; the
        // handlers below depend on these fields.
        _body = this.FindControl<TextBox>("TxtBody")!;
        _count = this.FindControl<TextBlock>("LblCount")!;
        _cost = this.FindControl<TextBlock>("LblCost")!;
        _recipBadge = this.FindControl<TextBlock>("LblRecip")!;
        _template = this.FindControl<ComboBox>("CmbTemplate")!;
        _chkAll = this.FindControl<CheckBox>("ChkAll")!;
        _recipList = this.FindControl<StackPanel>("RecipList")!;
        _channelCombo = this.FindControl<ComboBox>("CmbChannel")!;

        _body.TextChanged += (_, _) => UpdateCounter();
        _template.SelectionChanged += OnTemplate;
        _chkAll.IsCheckedChanged += OnToggleAll;
        _channelCombo.SelectionChanged += OnChannelChanged;

        // Draws any prefilled rows at once. The two loaders run without being awaited, and each
        // one refreshes the UI itself when it finishes.
        BuildRecipients();
        UpdateRecipients();
        UpdateCounter();
        _ = LoadTemplatesAsync();
        if (prefilled == null) _ = LoadRecipientsAsync();
    }

    private async Task LoadTemplatesAsync()
    {
        await ApiClient.Instance.EnsureLoginAsync();
        _templates = await ApiClient.Instance.GetTemplatesAsync();
        _template.Items.Clear();
        // Index 0 is the "no template" placeholder, so combo index i maps to _templates[i - 1], as
        // OnTemplate and OnSaveTemplate assume.
        _template.Items.Add(new ComboBoxItem { Content = "— بدون قالب —" });
        foreach (var t in _templates) _template.Items.Add(new ComboBoxItem { Content = t.Name });
        _template.SelectedIndex = 0;

        // القناة الافتراضية تتبع نوع الدفع في الاشتراك الحالي.
        if (!_channelChosen)
        {
            var subscription = await ApiClient.Instance.GetSubscriptionAsync();
            // A null subscription or any pay type other than "whatsapp" gives "sms".
            _channel = subscription?.SubscriptionPayType == "whatsapp" ? "whatsapp" : "sms";
            _channelChosen = true;
        }
        // Suppressed so that this programmatic selection does not run OnChannelChanged, which
        // would mark the channel as user-chosen and read the item Tag again.
        _suppressAll = true;
        _channelCombo.SelectedIndex = _channel == "whatsapp" ? 0 : 1;
        _suppressAll = false;
        UpdateCounter();

        var cmb = this.FindControl<ComboBox>("CmbSender");
        if (cmb != null)
        {
            var senders = await ApiClient.Instance.GetSmsSendersAsync();
            cmb.Items.Clear();
            // PreviewAndSend compares the selected sender with this exact placeholder text to send
            // no sender name, so the two strings must stay identical.
            if (senders.Count == 0) cmb.Items.Add(new ComboBoxItem { Content = "— لا يوجد اسم مرسِل معتمد —" });
            else foreach (var s in senders) cmb.Items.Add(new ComboBoxItem { Content = s });
            cmb.SelectedIndex = 0;
        }
    }

    private async Task LoadRecipientsAsync()
    {
        // التأكّد من تسجيل الدخول قبل جلب الطلاب والصفوف والفصول.
        await ApiClient.Instance.EnsureLoginAsync();
        var students = await ApiClient.Instance.GetStudentsAsync();
        // ToDictionary throws if two classes share an Id; the same applies to sections on the next
        // line.
        var classNames = (await ApiClient.Instance.GetClassesAsync()).ToDictionary(c => c.Id, c => c.Name);
        var sectionNames = (await ApiClient.Instance.GetSectionsAsync()).ToDictionary(s => s.Id, s => s.Name);
        var today = DateTime.Today;
        var date = Ui.HijriDate(today);
        var dayName = today.ToString("dddd", new System.Globalization.CultureInfo("ar-SA"));
        // Replaces the whole list. This is reached only when no prefilled recipients were given,
        // so nothing is lost.
        _recipients.Clear();
        foreach (var s in students)
        {
            // Takes the first space-separated word, e.g. "Ali Hasan Omar" gives "Ali". If the name
            // has no words, FirstOrDefault returns null and the full name is used instead.
            var first = (s.Name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? s.Name;
            var tokens = new Dictionary<string, string>
            {
                ["{FullName}"] = s.Name,
                ["{First}"] = first,
                ["{Class}"] = s.ClassId is int cid && classNames.TryGetValue(cid, out var cn) ? cn : "",
                ["{Section}"] = s.SectionId is int sid && sectionNames.TryGetValue(sid, out var sn) ? sn : "",
                ["{SchoolName}"] = ApiClient.Instance.SchoolName,
                ["{date}"] = date,
                ["{dayname}"] = dayName,
            };
            _recipients.Add(new Recipient
            {
                Name = s.Name, Mobile = string.IsNullOrEmpty(s.Mobile) ? "" : s.Mobile, Tokens = tokens
            });
        }
        BuildRecipients();
        UpdateRecipients();
        UpdateCounter();
    }

    private void BuildRecipients()
    {
        // Rebuilds every row from scratch. Each checkbox reads its initial state from
        // Recipient.Selected, which is the only place selection is kept.
        _recipList.Children.Clear();
        foreach (var r in _recipients)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Avalonia.Thickness(8, 3) };
            var chk = new CheckBox { IsChecked = r.Selected, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, FlowDirection = Avalonia.Media.FlowDirection.LeftToRight };
            // The closure captures this row's Recipient, so a toggle updates that object and then
            // refreshes the badge and the cost figures.
            chk.IsCheckedChanged += (_, _) => { r.Selected = chk.IsChecked == true; UpdateRecipients(); UpdateCounter(); };
            Grid.SetColumn(chk, 0);
            row.Children.Add(chk);
            var content = BuildRecipContent(r);
            content.Margin = new Avalonia.Thickness(8, 0, 0, 0);
            Grid.SetColumn(content, 1);
            row.Children.Add(content);
            _recipList.Children.Add(row);
        }
    }

    private static Control BuildRecipContent(Recipient r)
    {
        var panel = new StackPanel { Spacing = 1 };
        panel.Children.Add(new TextBlock { Text = r.Name, FontSize = 12.5 });
        panel.Children.Add(new TextBlock { Text = r.Mobile, FontSize = 11, Foreground = Avalonia.Media.Brush.Parse("#8a9099") });
        return panel;
    }

    private void UpdateRecipients()
    {
        var selected = _recipients.Count(r => r.Selected);
        _recipBadge.Text = ToArabic(selected);
        _suppressAll = true;
        // Checked only when every recipient is selected and the list is not empty; e.g. 3 of 4
        // selected, or an empty list, leaves it unchecked.
        _chkAll.IsChecked = selected == _recipients.Count && _recipients.Count > 0;
        _suppressAll = false;
    }

    private void OnToggleAll(object? sender, RoutedEventArgs e)
    {
        if (_suppressAll) return;
        var on = _chkAll.IsChecked == true;
        foreach (var r in _recipients) r.Selected = on;
        // The row checkboxes are not bound to Recipient.Selected, so changing the flags alone
        // would leave the visible boxes stale until the rows are rebuilt.
        BuildRecipients();
        UpdateRecipients();
        UpdateCounter();
    }

    private void OnChannelChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressAll) return;
        _channelChosen = true;
        // A null item or a missing Tag falls back to "sms".
        _channel = (_channelCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "sms";
        UpdateCounter();
    }

    private async void OnSaveTemplate(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_body.Text)) { await Info("تنبيه", "يرجى كتابة نص الرسالة أولاً."); return; }
        var win = TopLevel.GetTopLevel(this) as Window;
        if (win == null) return;
        var name = await new InputDialog("حفظ كقالب", "اسم القالب", "", "مثال: إشعار غياب").ShowDialog<string>(win);
        if (string.IsNullOrWhiteSpace(name)) return;
        // Saves the normalized, end-trimmed body rather than the raw box text.
        var resp = await ApiClient.Instance.CreateTemplateAsync(name, BodyText());
        if (resp.IsSuccessStatusCode)
        {
            await LoadTemplatesAsync();
            // FindIndex returns -1 when the name is not found, so +1 selects the placeholder at 0;
            // a match at list index 2 selects combo index 3.
            _template.SelectedIndex = _templates.FindIndex(t => t.Name == name) + 1;
            await Info("تم ✓", "تم حفظ القالب.");
        }
        else await Info("تعذّر", "تعذّر حفظ القالب.");
    }

    private void OnTemplate(object? sender, SelectionChangedEventArgs e)
    {
        // Subtracting 1 accounts for the placeholder, so choosing it gives -1 and leaves the body
        // text unchanged.
        var i = _template.SelectedIndex - 1;
        if (i >= 0 && i < _templates.Count)
            _body.Text = (_templates[i].Body ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
    }

    /// <summary>نص صندوق الكتابة مُوحَّد السطور ومُقصَّص من النهاية.</summary>
    private string BodyText() => (_body.Text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").TrimEnd();

    // يُدرج المتغيّر عند موضع المؤشر في حقل النص، مع مسافة فاصلة قبله وبعده
    // عند الحاجة.
    private void OnVar(object? sender, RoutedEventArgs e)
    {
        if (!(sender is MenuItem m) || m.Tag is not string token) return;

        // يُؤجَّل الإدراج حتى تُغلَق القائمة المنبثقة، ثم يُعاد التركيز إلى حقل
        // النص ويُدفع حدث `TextInput` لإدراج الرمز عند المؤشر الحالي.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try { _body.Focus(); } catch { }
            var text = _body.Text ?? "";
            // The caret is clamped because it can lie outside the current text length.
            var pos = Math.Clamp(_body.CaretIndex, 0, text.Length);
            // A leading space is added only when the character before the caret is not whitespace,
            // e.g. text "Hello" with the caret at 5 and token "{First}" inserts " {First} ".
            var needLead = pos > 0 && !char.IsWhiteSpace(text[pos - 1]);
            // At the end of the text a trailing space is always added, since there is no following
            // character to separate from.
            var needTrail = pos >= text.Length || !char.IsWhiteSpace(text[pos]);
            var toInsert = (needLead ? " " : "") + token + (needTrail ? " " : "");
            // Raising TextInput makes the TextBox insert the text through its own input handling
            // at the caret, instead of the code rewriting Text and the caret position itself.
            _body.RaiseEvent(new Avalonia.Input.TextInputEventArgs
            {
                RoutedEvent = Avalonia.Input.InputElement.TextInputEvent,
                Text = toInsert,
                Source = _body,
            });
            // بعد الإدراج يُحدَّث موضع المؤشر المعروض في `TextPresenter` يدوياً.
            var presenter = _body.GetVisualDescendants().OfType<Avalonia.Controls.Presenters.TextPresenter>().FirstOrDefault();
            if (presenter != null)
            {
                // Any failure here is swallowed, because it only affects how the caret is
                // displayed, not the inserted text.
                try { presenter.MoveCaretToTextPosition(_body.CaretIndex); presenter.ShowCaret(); } catch { }
            }
        }, Avalonia.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Counts 70 characters per segment, rounding up: 70 gives 1, 71 gives 2, 141 gives 3, and an
    /// empty body gives 0.
    /// </summary>
    private static int Segments(int len) => len <= 0 ? 0 : (int)Math.Ceiling(len / 70.0);

    private void UpdateCounter()
    {
        var len = BodyText().Length;
        var sel = _recipients.Count(r => r.Selected);
        var segs = Segments(len);
        // The per-recipient figure shows at least 1, but the SMS total uses the raw segment count,
        // so an empty body totals 0. For example, 150 characters and 4 selected recipients give 3
        // segments and a total of 12.
        _count.Text = $"{ToArabic(len)} حرفاً • {ToArabic(Math.Max(segs, 1))} رسالة لكل مستلم";
        _cost.Text = _channel == "sms"
            ? $"الإجمالي: {ToArabic(segs * sel)} رسالة ({ToArabic(sel)} مستلم × {ToArabic(Math.Max(segs, 1))} رسالة)"
            : $"تُرسل عبر واتساب إلى {ToArabic(sel)} مستلم (لا تُحسب من رصيد الرسائل القصيرة)";
    }

    private async void OnPreview(object? sender, RoutedEventArgs e) => await PreviewAndSend(false);
    private async void OnSendNow(object? sender, RoutedEventArgs e) => await PreviewAndSend(true);

    private async void OnSchedule(object? sender, RoutedEventArgs e)
    {
        var win = TopLevel.GetTopLevel(this) as Window;
        if (win == null) return;
        var dlg = new SchedulePickDialog();
        var ok = await dlg.ShowDialog<bool>(win);
        if (!ok || dlg.Selected == null) return;
        var at = dlg.Selected.Value;
        // The choice is compared with local time here, and converted to UTC only when it is
        // enqueued.
        if (at <= DateTime.Now)
        {
            await Info("وقت غير صالح", "يرجى اختيار وقت في المستقبل.");
            return;
        }
        await PreviewAndSend(true, at);
    }

    /// <param name="scheduledAt">إن حُدِّد، تُجدوَل الإرسالة لهذا الوقت (بدل الإرسال الفوري).</param>
    private async Task PreviewAndSend(bool sendAfter, DateTime? scheduledAt = null)
    {
        var toSend = _recipients.Count(r => r.Selected);
        // The raw text is checked, so a body of only whitespace counts as empty.
        if (string.IsNullOrWhiteSpace(_body.Text)) { await Info("تنبيه", "يرجى كتابة نص الرسالة أولاً."); return; }
        if (toSend == 0) { await Info("تنبيه", "يرجى تحديد مستلم واحد على الأقل."); return; }
        var win = TopLevel.GetTopLevel(this) as Window;
        if (win == null) return;
        // Selected recipients with a blank mobile are dropped here, although toSend above still
        // counted them.
        var valid = _recipients.Where(r => r.Selected && !string.IsNullOrWhiteSpace(r.Mobile)).ToList();
        if (valid.Count == 0)
        {
            await Info("لا توجد أرقام صالحة", "المستلمون المحدّدون بلا أرقام جوال. أعِد فتح الشاشة لتحديث البيانات، أو تأكد من أرقام الطلاب.");
            return;
        }
        // واتساب: التحقق من أن الجهاز مربوط قبل المتابعة.
        if (_channel != "sms")
        {
            var st = await ApiClient.Instance.GetWhatsAppStatusAsync();
            // A null status is treated the same as an unlinked device.
            if (st == null || !st.Linked)
            {
                await Info("الواتساب غير مرتبط", "قناة الواتساب غير متصلة (مفصولة أو محذوفة). يرجى ربط الجهاز من «ربط الواتساب» أولاً.\nلم يتم حفظ أي رسالة في النظام.");
                return;
            }
        }
        // لكل مستلم نصّه الموسَّع برموزه، أو برموز مشتقّة من اسمه إن لم تتوفر.
        var rows = valid.Select(r => (Mobile: r.Mobile, Name: r.Name, Body: MessageTokens.Resolve(BodyText(), r.Tokens ?? ValuesFor(r.Name)),
            r.StudentId, r.SourceRecordId, r.SourceRecordDate, r.SourceKind)).ToList();

        // عدد الأرقام المكرّرة بين المستلمين يُعرض في نافذة التأكيد.
        var distinctMobiles = rows.Select(x => x.Mobile).Distinct().Count();
        // For example, 5 rows sharing 4 distinct mobiles give 1 duplicate.
        var duplicates = rows.Count - distinctMobiles;
        var via = _channel == "sms" ? "رسالة SMS" : "واتساب";
        // Each row counts at least one message; bodies of 60 and 130 characters give 1 + 2 = 3.
        var totalMessages = rows.Sum(x => Math.Max(1, Segments((x.Body ?? "").Length)));
        var summaryLine = _channel == "sms"
            ? $"إجمالي الرسائل المطلوبة: {ToArabic(totalMessages)} رسالة"
            : "تُرسل عبر واتساب (لا تُحسب من رصيد الرسائل القصيرة)";
        // The preview shows the first row, which exists because valid was checked to be non-empty
        // above.
        var choice = await new SendConfirmDialog(rows.Count, distinctMobiles, duplicates, via, rows[0].Name ?? "", rows[0].Body, summaryLine).ShowDialog<string>(win);
        // A null or empty choice means the dialog was cancelled.
        if (string.IsNullOrEmpty(choice)) return;
        // "unique" keeps the first row for each mobile; any other choice sends every row,
        // duplicates included.
        var sendRows = (choice == "unique" ? rows.GroupBy(x => x.Mobile).Select(g => g.First()) : rows).ToList();

        if (_channel == "sms")
        {
            // Recounted over sendRows, because removing duplicates may have lowered the total.
            var rowBodiesTotal = sendRows.Sum(x => Math.Max(1, Segments((x.Body ?? "").Length)));
            var status = await ApiClient.Instance.GetSmsActiveAsync();
            // A null or disconnected status counts as zero balance, which blocks any SMS send. The
            // balance is truncated to an int.
            var available = status?.Connected == true ? (int)status.Balance : 0;
            if (rowBodiesTotal > available)
            {
                await Info("الرصيد لا يكفي", $"العملية تحتاج {ToArabic(rowBodiesTotal)} رسالة، والرصيد المتاح {ToArabic(available)} رسالة فقط.\nيرجى شحن الرصيد أو تقليل عدد المستلمين/طول الرسالة.");
                return;
            }
        }
        try
        {
            var replyLink = this.FindControl<CheckBox>("ChkReplyLink")?.IsChecked == true;
            // اسم المرسل المعتمد يُرفق مع رسائل SMS فقط.
            string? sender = null;
            if (_channel == "sms")
            {
                var sel = this.FindControl<ComboBox>("CmbSender")?.SelectedItem as ComboBoxItem;
                sender = sel?.Content?.ToString();
            }
            // The placeholder shown when no senders exist is turned back into no sender.
            if (sender == "— لا يوجد اسم مرسِل معتمد —") sender = null;
            // created is the number of messages the server reports as enqueued; zero is reported
            // to the user as a failure.
            var created = await ApiClient.Instance.EnqueueOutboundAsync(_channel, "custom", sendRows.Select(r => (r.Mobile, r.Name, r.Body, r.StudentId, r.SourceRecordId, r.SourceRecordDate, r.SourceKind)).ToList(), scheduledAt?.ToUniversalTime(), replyLink, sender, Audience);
            if (created > 0 && scheduledAt != null)
            {
                var at = scheduledAt.Value;
                await Info("تمت الجدولة ✓", $"تمت جدولة {ToArabic(created)} رسالة عبر {via} للإرسال في {Ui.HijriDateTime(at)}. يمكنك إدارتها من «الرسائل المجدولة».");
            }
            else if (created > 0)
                await Info("تم الإرسال ✓", $"جارٍ إرسال {ToArabic(created)} رسالة عبر {via} (يتم التسليم تدريجياً خلال لحظات). تابع الحالة من «حالة الرسائل المرسلة».");
            else await Info("تعذّر الإرسال", "تعذّر إرسال الرسائل. تأكد من الاتصال بالخادم.");
            // بعد إرسال SMS فوري يُحدَّث الرصيد المعروض في النافذة الرئيسية.
            if (created > 0 && _channel == "sms" && scheduledAt == null)
            {
                // Only a classic desktop lifetime whose main window is MainWindow gets its balance
                // refreshed, 1.5 seconds after the send.
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
                    && d.MainWindow is MainWindow mw)
                {
                    await Task.Delay(1500);
                    mw.RefreshTopBalanceAsync();
                }
            }
        }
        catch { await Info("تعذّر الإرسال", "لا يمكن الوصول إلى الخادم حالياً."); }
    }

    /// <summary>رموز مشتقّة من اسم المستلم وحده، لمن لا رموز جاهزة له.</summary>
    private static IReadOnlyDictionary<string, string> ValuesFor(string name)
    {
        // Same first-word rule as LoadRecipientsAsync, but this dictionary has no {Class} or
        // {Section} entries.
        var first = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? name;
        return new Dictionary<string, string>
        {
            ["{FullName}"] = name,
            ["{First}"] = first,
            ["{SchoolName}"] = ApiClient.Instance.SchoolName,
            ["{date}"] = Ui.HijriDate(DateTime.Today),
            ["{dayname}"] = DateTime.Today.ToString("dddd", new System.Globalization.CultureInfo("ar-SA")),
        };
    }

    private Task Info(string title, string message)
    {
        var win = TopLevel.GetTopLevel(this) as Window;
        // Without a hosting Window no dialog is shown and the task completes immediately.
        return win != null ? new ConfirmDialog(title, message, "حسناً", false, "إلغاء").ShowDialog<bool>(win) : Task.CompletedTask;
    }

    private static string Resolve(string text) => MessageTokens.Resolve(text, MessageTokens.Sample);
    private static string ToArabic(int n) => Ar.Num(n);

    /// <summary>
    /// One entry per candidate recipient. When Tokens is null, PreviewAndSend builds tokens from
    /// Name through ValuesFor. The Student and Source fields are passed through unchanged to the
    /// enqueue call.
    /// </summary>
    private sealed class Recipient
    {
        public required string Name;
        public required string Mobile;
        public bool Selected;
        public IReadOnlyDictionary<string, string>? Tokens;
        public int? StudentId;
        public int? SourceRecordId;
        public DateTime? SourceRecordDate;
        public string? SourceKind;
    }
}
