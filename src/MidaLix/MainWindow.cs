/*
 * Builds the application's main shell: a permission-filtered sidebar generated from the Nav table,
 * a page host that Navigate fills with a view or bypasses by opening a modal window, a header with
 * the stage picker and credit caption, and a subscription banner that also disables nav buttons.
 * BuildNav fills the _buttons, _items, _badges and _navIcons maps, and the gate, highlight and
 * badge code all read from them, so it must run before those. Cached account values come from
 * ApiClient.Instance. A 45-second timer refreshes the reply badge and the balance, and width
 * changes collapse or reopen the sidebar.
 */
using Avalonia;
using Avalonia.Controls;
using MidaLix.Services;
using MidaLix.Views;
using Material.Icons.Avalonia;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;

namespace MidaLix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Looks the key up in the application resources; if there is no current application, no such
    /// resource, or the resource is not an IBrush, gray is returned, so callers always get a usable
    /// brush.
    /// </summary>
    internal static IBrush Tok(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;
    /// <summary>
    /// A name that does not match a MaterialIconKind member makes Enum.Parse throw, so every Icon
    /// string in Nav must be an exact enum name or BuildNav fails on that row.
    /// </summary>
    internal static MaterialIconKind Kind(string name) => Enum.Parse<MaterialIconKind>(name);

    /// <summary>
    /// Key is the routing key passed to Navigate. Perm names the permission ApiClient.Can must
    /// grant for the row to be built, and null skips that check. OwnerOnly hides the row unless
    /// CurrentRole is "owner".
    /// </summary>
    private record NavItem(string Key, string Label, string Icon, string? Perm = null, bool OwnerOnly = false);

    /// <summary>
    /// Each row is one of two kinds: a row with a Group and a null Item is a section heading, and a
    /// row with a null Group carries an item. BuildNav walks the rows in order, so an item belongs
    /// to the closest heading above it.
    /// </summary>
    private static readonly (string? Group, NavItem? Item)[] Nav =
    {
        ("عام", null),
        (null, new NavItem("home", "الرئيسية", "HomeOutline")),

        ("المتابعة اليومية", null),
        (null, new NavItem("attendance", "رصد الحضور والغياب", "CheckCircleOutline", "attendance.record")),
        (null, new NavItem("absencelog", "سجل الغياب", "ClipboardTextOutline", "attendance.record")),
        (null, new NavItem("late", "التأخير", "ClockOutline", "attendance.record")),
        (null, new NavItem("latelog", "سجل التأخير", "ClockOutline", "attendance.record")),
        (null, new NavItem("behavior", "السلوك والمخالفات", "AlertOutline", "attendance.record")),
        (null, new NavItem("behaviorlog", "سجل السلوك والمخالفات", "AlertOutline", "attendance.record")),
        (null, new NavItem("notes", "الملاحظات والإذونات", "NoteTextOutline", "attendance.record")),
        (null, new NavItem("noteslog", "سجل الملاحظات والإذونات", "NoteTextOutline", "attendance.record")),

        ("الطلاب والمعلمون", null),
        (null, new NavItem("students", "الطلاب", "AccountGroupOutline", "students.manage")),
        (null, new NavItem("teachers", "المعلمون", "AccountOutline", "teachers.manage")),
        (null, new NavItem("groups", "المجموعات", "FolderOutline", "groups.manage")),
        (null, new NavItem("sendfile", "إرسال من ملف", "Upload", "messages.send")),
        (null, new NavItem("sendresults", "إرسال النتائج من ملف نور", "Download", "messages.send")),

        ("الرسائل", null),
        (null, new NavItem("whatsapp",  "ربط الواتساب",              "Whatsapp",         "messages.send")),
        (null, new NavItem("smsprovider", "ربط مزوّد الرسائل القصيرة", "MessageOutline",   "messages.send")),
        (null, new NavItem("scheduled", "الرسائل المجدولة", "ClockOutline", "messages.send")),
        (null, new NavItem("msgstatus", "حالة الرسائل المرسلة", "CheckCircleOutline", "messages.send")),
        (null, new NavItem("templates", "القوالب الجاهزة", "NoteTextOutline", "messages.send")),
        (null, new NavItem("replies", "الردود الواردة", "InboxOutline", "messages.send")),

        ("التقارير والكشوف", null),
        (null, new NavItem("reports", "التقارير والإحصائيات", "ChartBar", "reports.view")),
        (null, new NavItem("sheets", "الكشوف والنماذج", "FileDocumentOutline", "reports.view")),
        (null, new NavItem("most", "الأكثر (غياب/تأخير/مخالفات)", "AlertOutline", "reports.view")),
        (null, new NavItem("msgreports", "تقارير الرسائل المرسلة", "MessageTextOutline", "reports.view")),

        ("الأنظمة المتقدمة", null),
        (null, new NavItem("letters", "خطابات مرنة", "FileDocumentEditOutline", "reports.view")),
        (null, new NavItem("links", "اختصار الروابط والملفات", "LinkVariant")),
        (null, new NavItem("forms", "النماذج الإلكترونية", "FileDocumentOutline", "messages.send")),

        ("الحساب والإدارة", null),
        (null, new NavItem("school", "بيانات المدرسة", "SchoolOutline")),
        (null, new NavItem("billing", "الاشتراكات والفواتير", "ReceiptTextOutline")),
        (null, new NavItem("subusers", "المستخدمون الفرعيون", "AccountCogOutline", "subusers.manage")),
        (null, new NavItem("settings", "الإعدادات", "CogOutline")),

        ("الدعم", null),
        (null, new NavItem("support", "الدعم الفني والتذاكر", "FaceAgent")),
    };

    /// <summary>
    /// Holds only the items that passed the permission filter. SetActiveNav and the subscription
    /// gate work through this map, so a key with no entry has no button to highlight or disable.
    /// </summary>
    private readonly Dictionary<string, Button> _buttons = new();
    /// <summary>
    /// Navigate reads page titles from this map, and it also reads the label and icon for its
    /// placeholder fallback.
    /// </summary>
    private readonly Dictionary<string, NavItem> _items = new();
    /// <summary>
    /// Holds the unread pills by key for SetBadge. Only "replies" is ever updated.
    /// </summary>
    private readonly Dictionary<string, Border> _badges = new();
    /// <summary>
    /// At most one row carries the "active" class, because SetActiveNav clears both of these fields
    /// before it sets new values.
    /// </summary>
    private string? _activeKey;
    private Button? _active;

    // Actions a blocked (expired-subscription) account may still use
    private static readonly HashSet<string> ExpiredAllowed =
        new() { "home", "billing", "settings" };

    /// <summary>
    /// Lets SetActiveNav tint the active row's icon with the brand brush and return the previous
    /// icon to the muted brush.
    /// </summary>
    private readonly Dictionary<string, MaterialIcon> _navIcons = new();
    /// <summary>
    /// These fields are assigned from XAML lookups in the constructor. The null-forgiving
    /// initialisers rely on the lookups succeeding before ApplySidebar or any other member touches
    /// them.
    /// </summary>
    private Grid _rootGrid = null!;
    private Border _sidebar = null!;
    private Button _menuToggle = null!;
    private bool _sidebarOpen = true;    // sidebar starts open
    private bool _narrow;                // current responsive state
    /// <summary>
    /// Stays false until the first UpdateResponsive call, so that first call always applies the
    /// layout even when the width already matches _narrow's default.
    /// </summary>
    private bool _respInit;
    /// <summary>
    /// Widths below this value, in device-independent pixels, count as narrow.
    /// </summary>
    private const double NarrowWidth = 900;   // collapse the sidebar below this width

    /// <summary>
    /// The XAML must load first so that FindControl works. BuildNav must run before
    /// ApplySubscriptionGate, which disables buttons in _buttons, and before Navigate("home"),
    /// which highlights a button. The stage and badge tasks are started without being awaited, so
    /// their results arrive later on the UI thread.
    /// </summary>
    public MainWindow()
    {
        AvaloniaXamlLoader.Load(this);
        _rootGrid = this.FindControl<Grid>("RootGrid")!;
        _sidebar = this.FindControl<Border>("Sidebar")!;
        _menuToggle = this.FindControl<Button>("MenuToggle")!;
        BuildNav();

        ApplyAccountInfo();
        ApplySubscriptionGate();
        SetupFeedbackButton();
        Navigate("home");
        LoadStagesAsync();
        RefreshBadgesAsync();
        StartBadgeTimer();
        Opened += OnOpened;
        // Each time the window opens, the updater check receives the window as its argument.
        Opened += (_, _) => Updater.CheckAsync(this);
        // Responsive layout: collapse the sidebar on small windows so the
        // toggle/bell/gear buttons don't get squeezed off the header.
        SizeChanged += (_, e) => UpdateResponsive(e.NewSize.Width);
        // SizeChanged may not have fired before the window is shown, so the starting width is
        // applied from Bounds once the window opens.
        Opened += (_, _) => UpdateResponsive(Bounds.Width);
    }

    private void SetupFeedbackButton()
    {
        // The callback reads the page title at the moment it is invoked, not at attach time. It
        // yields a dash when the title control is missing or its Text is null.
        FeedbackButton.Attach(this,
            () => this.FindControl<TextBlock>("PageTitle")?.Text ?? "—");
    }

    /// <summary>
    /// The sidebar only changes when the width crosses the threshold. For example, the first call
    /// at 1200 opens it; a resize to 800 closes it; a resize to 850 returns early. So a sidebar the
    /// user reopened with the toggle stays open until the width crosses 900 again.
    /// </summary>
    private void UpdateResponsive(double width)
    {
        bool narrow = width < NarrowWidth;
        if (_respInit && narrow == _narrow) return;
        _respInit = true;
        _narrow = narrow;
        _sidebarOpen = !narrow;
        ApplySidebar();
    }

    private void ApplySidebar()
    {
        // Column 0 of the root grid is the sidebar's slot. Its width is zeroed and the border is
        // hidden together, so the content takes the freed space.
        _rootGrid.ColumnDefinitions[0].Width = _sidebarOpen ? new GridLength(224) : new GridLength(0);
        _sidebar.IsVisible = _sidebarOpen;
    }

    private void OnToggleSidebar(object? sender, RoutedEventArgs e)
    {
        // Only the open state flips; _narrow is untouched, so the next threshold crossing in
        // UpdateResponsive overrides this choice.
        _sidebarOpen = !_sidebarOpen;
        ApplySidebar();
    }

    /// <summary>
    /// Rebuilds the stage menu from the server. The list is sorted, restricted to the scoped stage
    /// when ScopeStageId is set, and guarantees a current stage when any stage exists.
    /// </summary>
    private async System.Threading.Tasks.Task LoadStagesAsync()
    {
        var button = this.FindControl<Button>("StageButton");
        var caption = this.FindControl<TextBlock>("CurrentStageText");
        // Returns early when the StageButton is missing or its flyout is not a MenuFlyout, leaving
        // the caption as it was.
        if (button?.Flyout is not MenuFlyout flyout) return;

        var stages = new List<NamedDto>();
        // Any failure in login or fetching leaves the list empty. The menu then holds only the add
        // entry (for unscoped users), and the caption shows a dash.
        try
        {
            await ApiClient.Instance.EnsureLoginAsync();
            stages = await ApiClient.Instance.GetStagesAsync();
        }
        catch { /* keep an empty list */ }

        // curriculum order: primary, middle, secondary (then anything else)
        string[] order = { "المرحلة الابتدائية", "المرحلة المتوسطة", "المرحلة الثانوية", "رياض الأطفال" };
        // The sort key is the name's index in the order array, and unknown names get int.MaxValue.
        // For example, a list of the secondary stage name plus "B" and "A" yields the secondary
        // stage (index 2) first, then "A", then "B" via ThenBy.
        stages = stages
            .OrderBy(s => { int i = Array.IndexOf(order, s.Name); return i < 0 ? int.MaxValue : i; })
            .ThenBy(s => s.Name)
            .ToList();

        // school-scoped staff users operate within their assigned, fixed stage
        if (ApiClient.Instance.ScopeStageId is int scid)
            stages = stages.Where(s => s.Id == scid).ToList();

        // ensure there is always a current stage so pages can load data
        if (ApiClient.Instance.CurrentStageId == null && stages.Count > 0)
            ApiClient.Instance.SetCurrentStage(stages[0].Id);

        // If CurrentStageId is not in the filtered list, the caption shows the first listed
        // stage's name. With no stages it shows a dash.
        var current = stages.FirstOrDefault(s => s.Id == ApiClient.Instance.CurrentStageId);
        if (caption != null) caption.Text = current?.Name ?? stages.FirstOrDefault()?.Name ?? "—";

        // Clearing first makes this method safe to re-run: AddStageAsync calls it after creating a
        // stage, so the menu is rebuilt rather than appended with duplicates.
        flyout.Items.Clear();
        foreach (var stage in stages)
            AddStageItem(stage.Name, stage.Id, caption, flyout);

        // add a new stage — but a school-scoped user's stage is fixed
        if (ApiClient.Instance.ScopeStageId == null)
        {
            // Only users whose ScopeStageId is null get the separator and the add entry.
            flyout.Items.Add(new Separator());
            var add = new MenuItem { Header = "＋  إضافة مرحلة" };
            // The new stage appears in the menu because AddStageAsync reloads the whole flyout
            // after the server call.
            add.Click += async (_, _) => await AddStageAsync();
            flyout.Items.Add(add);
        }
    }

    /// <summary>Adds a stage-selection item and wires its switch.</summary>
    private void AddStageItem(string label, int? stageId, TextBlock? caption, MenuFlyout flyout)
    {
        // Each item's closure captures its own label and id. A click sets the caption and passes
        // that id to SetCurrentStage; nothing else in this window is refreshed here.
        var item = new MenuItem { Header = label };
        item.Click += (_, _) =>
        {
            if (caption != null) caption.Text = label;
            ApiClient.Instance.SetCurrentStage(stageId);
        };
        flyout.Items.Add(item);
    }

    private async System.Threading.Tasks.Task AddStageAsync()
    {
        // A null, empty or whitespace answer ends without any server call. Otherwise the trimmed
        // name is sent and the menu is rebuilt from the server list.
        var name = await new InputDialog("إضافة مرحلة", "اسم المرحلة", "", "مثال: المرحلة المتوسطة").ShowDialog<string?>(this);
        if (string.IsNullOrWhiteSpace(name)) return;
        await ApiClient.Instance.CreateStageAsync(name.Trim());
        await LoadStagesAsync();
    }

    private void ApplyAccountInfo()
    {
        // Only reads values already cached on ApiClient. The school name replaces the XAML text
        // only when it is non-empty.
        var api = ApiClient.Instance;
        var credit = this.FindControl<TextBlock>("CreditText");
        if (credit != null) credit.Text = CreditCaption(api.SmsBalance);
        ApplyCreditChrome();
        var school = this.FindControl<TextBlock>("SchoolNameText");
        if (school != null && !string.IsNullOrEmpty(api.SchoolName)) school.Text = api.SchoolName;
    }

    private void ApplySubscriptionGate()
    {
        // Picks one of three banner states: expired (red, not closable), ending within 14 days
        // (amber, closable), or hidden. It then enables only the ExpiredAllowed buttons while
        // expired, and all buttons otherwise.
        var api = ApiClient.Instance;
        var banner = this.FindControl<Border>("SubBanner");
        var text = this.FindControl<TextBlock>("SubBannerText");
        var icon = this.FindControl<MaterialIcon>("SubBannerIcon");
        var close = this.FindControl<Button>("SubBannerClose");
        var renewBtn = this.FindControl<Button>("SubBannerBtn");

        // Empty when no end date is known, which only affects the expired wording, because the
        // warning branch requires a known date.
        var endText = api.SubscriptionEnd?.ToString("yyyy/MM/dd") ?? "";
        bool hasSubEnd = api.SubscriptionEnd != null;
        // Both sides are compared as UTC dates, so an end date of today does not count as past.
        bool subExpiredByDate = hasSubEnd && api.SubscriptionEnd!.Value.Date < DateTime.UtcNow.Date;
        bool dateKnown = hasSubEnd;
        bool expired = api.IsSubscriptionExpired;
        int daysLeft = api.SubscriptionDaysLeft;
        // For example, a future end date, type "sms" and LiveSmsBalance 0 make smsOut true, so the
        // expired wording asks for a top-up instead of a renewal. If LiveSmsBalance is null,
        // smsOut is false.
        bool smsOut = !subExpiredByDate && api.CurrentSubscriptionType == "sms"
                      && api.LiveSmsBalance is int b && b <= 0;

        // Whether the account is expired comes from IsSubscriptionExpired, not from the date
        // comparison above. The date and smsOut only choose the wording and the button caption.
        if (expired)
        {
            if (banner != null) { banner.IsVisible = true; banner.Background = Brush.Parse("#fff1f0"); banner.BorderBrush = Brush.Parse("#ffa39e"); }
            if (icon != null) icon.Foreground = Brush.Parse("#cf1322");
            if (text != null)
            {
                text.Foreground = Brush.Parse("#cf1322");
                text.Text = smsOut
                    ? "نفد رصيد رسائلك (فورجوالي) — جميع الشاشات معطّلة حتى شحن الرصيد."
                    : "انتهى اشتراكك بتاريخ " + endText + " — جميع الشاشات معطّلة حتى التجديد.";
            }
            if (renewBtn != null) renewBtn.Content = smsOut ? "شحن الرصيد" : "تجديد الاشتراك";
            // The close button is hidden so the expired banner cannot be dismissed.
            if (close != null) close.IsVisible = false;
        }
        else if (dateKnown && daysLeft <= 14)
        {
            if (banner != null) { banner.IsVisible = true; banner.Background = Brush.Parse("#fffbe6"); banner.BorderBrush = Brush.Parse("#ffe58f"); }
            if (icon != null) icon.Foreground = Brush.Parse("#d48806");
            if (text != null)
            {
                text.Foreground = Brush.Parse("#8a5a00");
                text.Text = $"عميلنا العزيز، ينتهي اشتراكك بتاريخ {endText} (متبقٍ {Views.Ar.Num(daysLeft)} يوم) — يرجى التجديد.";
            }
            if (close != null) close.IsVisible = true;
        }
        else
        {
            if (banner != null) banner.IsVisible = false;
        }

        // while expired, only Home / Subscription / Settings stay usable
        foreach (var kv in _buttons)
            kv.Value.IsEnabled = !expired || ExpiredAllowed.Contains(kv.Key);
    }

    public void RefreshSubscriptionGate()
    {
        // Only re-reads cached ApiClient values, so a caller must update ApiClient before calling
        // this for new data to show.
        ApplyAccountInfo();
        ApplySubscriptionGate();
    }

    private void OnOpened(object? sender, EventArgs e) { }

    private void BuildNav()
    {
        // The null-forgiving lookup means a missing NavPanel throws here, during construction.
        var panel = this.FindControl<StackPanel>("NavPanel")!;
        string? pendingGroup = null;
        foreach (var (group, item) in Nav)
        {
            // Headings are held back rather than added, so a heading appears only if at least one
            // item below it passes the filters. For example, a user without messages.send gets no
            // messages section at all.
            if (group != null) { pendingGroup = group; continue; }
            // The non-null assertion relies on the Nav rule that every row without a Group carries
            // an Item.
            if (item!.OwnerOnly && ApiClient.Instance.CurrentRole != "owner") continue;
            if (item.Perm != null && !ApiClient.Instance.Can(item.Perm)) continue;

            if (pendingGroup != null)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = pendingGroup,
                    FontSize = 11,
                    FontWeight = FontWeight.ExtraBold,
                    Foreground = Application.Current?.FindResource("SectionHeader") as IBrush
                                 ?? global::Avalonia.Media.Brush.Parse("#C2620E"),
                    LetterSpacing = 0.6,
                    Margin = new Thickness(11, 16, 11, 6),
                });
                // Clearing the pending heading ensures it is emitted once, above the first visible
                // item of its group.
                pendingGroup = null;
            }

            _items[item.Key] = item;

            // single-line row: icon · label · unread badge on one baseline
            var contentRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            // The icon is forced left-to-right so its glyph keeps its drawn orientation inside the
            // right-to-left layout.
            var icon = new MaterialIcon
            {
                Kind = Kind(item.Icon),
                Width = 17,
                Height = 17,
                Foreground = Tok("TextMuted"),
                VerticalAlignment = VerticalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight,
            };
            // Registered so that SetActiveNav can recolour this icon later.
            _navIcons[item.Key] = icon;
            contentRow.Children.Add(icon);
            contentRow.Children.Add(new TextBlock { Text = item.Label, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });

            // unread pill — pinned together at the row's trailing edge
            var pill = new Border
            {
                Background = global::Avalonia.Media.Brush.Parse("#f5222d"),
                CornerRadius = new CornerRadius(9),
                MinWidth = 18,
                Height = 18,
                Padding = new Thickness(5, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 16, 0),
                IsVisible = false,
                Child = new TextBlock
                {
                    Text = "", FontSize = 10.5, FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // The pill starts hidden. SetBadge casts its Child to TextBlock, so the pill must keep
            // a TextBlock as its child.
            _badges[item.Key] = pill;

            // items stretch across the sidebar width; the pill is pinned to the
            // trailing (left in RTL) edge while the icon + label centre on one line
            var nav = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // The content row sits in the star column and the pill in the auto column, so the pill
            // stays at the trailing edge whatever the label's length.
            Grid.SetColumn(contentRow, 0);
            nav.Children.Add(contentRow);
            Grid.SetColumn(pill, 1);
            nav.Children.Add(pill);

            var btn = new Button { Content = nav, Tag = item.Key, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            btn.Classes.Add("nav");
            var it = item;
            // Clicks go through Navigate, so nav buttons get the same expired-subscription
            // redirect and modal handling as every other route.
            btn.Click += (_, _) => Navigate(it.Key);
            _buttons[item.Key] = btn;
            panel.Children.Add(btn);
        }
    }

    /// <summary>Polls the unread-reply count so the nav badge stays current while
    /// the app is open (not just on navigation). Silent on failure.</summary>
    private void StartBadgeTimer()
    {
        // DispatcherTimer ticks on the UI thread, so the refresh can update controls directly. The
        // timer is never stopped and runs for the window's lifetime.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        timer.Tick += async (_, _) => await RefreshBadgesAsync();
        timer.Start();
    }

    private async System.Threading.Tasks.Task RefreshBadgesAsync()
    {
        try
        {
            // Login comes first. Without messages.send, neither the reply badge nor the balance is
            // refreshed on that tick.
            await ApiClient.Instance.EnsureLoginAsync();
            if (!ApiClient.Instance.Can("messages.send")) return;
            SetBadge("replies", await ApiClient.Instance.GetUnreadRepliesCountAsync());
            await RefreshSmsBalanceAsync();
        }
        catch { /* silently ignore polling failures */ }
    }

    /// <summary>Public entry used after a change that affects the SMS balance.</summary>
    public System.Threading.Tasks.Task RefreshTopBalanceAsync() => RefreshSmsBalanceAsync();

    /// <summary>Keeps the credit caption in the header in sync with the server (e.g. after a
    /// school renews).</summary>
    private async System.Threading.Tasks.Task RefreshSmsBalanceAsync()
    {
        var credit = this.FindControl<TextBlock>("CreditText");
        if (credit == null) return;

        // The chrome is applied before the early return, so WhatsApp accounts also get the hidden
        // label and the renew caption.
        ApplyCreditChrome();
        var api = ApiClient.Instance;
        if (api.CurrentSubscriptionType == "whatsapp")
        {
            // For WhatsApp, CreditCaption ignores its argument and shows days left instead.
            credit.Text = CreditCaption(0);
            return;
        }

        try
        {
            var status = await api.GetSmsActiveAsync();
            // A null status or a disconnected provider counts as 0. For example, Connected false
            // with Balance 120 stores and shows 0, which can make ApplySubscriptionGate's smsOut
            // true.
            int balance = status is { Connected: true } ? (int)status.Balance : 0;
            api.SetLiveSmsBalance(balance);
            credit.Text = CreditCaption(balance);
            // Re-running the gate lets a balance that just reached zero switch the banner and
            // buttons without a restart.
            ApplySubscriptionGate();
        }
        catch
        {
            // On failure, only the caption falls back to the cached SmsBalance; the live balance
            // and the gate keep their previous state.
            credit.Text = CreditCaption(api.SmsBalance);
        }
    }

    private static string CreditCaption(int messages)
    {
        var api = ApiClient.Instance;
        if (api.CurrentSubscriptionType == "whatsapp")
        {
            // A negative day count is clamped to 0 before formatting.
            var days = Math.Max(0, api.SubscriptionDaysLeft);
            return Ar.Num(days) + " يوم متبقٍ";
        }
        return Ar.Num(messages) + " رسالة";
    }

    private void ApplyCreditChrome()
    {
        bool wa = ApiClient.Instance.CurrentSubscriptionType == "whatsapp";
        var label = this.FindControl<TextBlock>("CreditLabel");
        if (label != null) label.IsVisible = !wa;
        var btn = this.FindControl<Button>("CreditBtn");
        if (btn != null) btn.Content = wa ? "تجديد" : "شحن";
    }

    private void SetBadge(string key, int count)
    {
        // Keys without a built pill are ignored, for example "replies" for a user who lacks
        // messages.send.
        if (!_badges.TryGetValue(key, out var badge)) return;
        if (count > 0)
        {
            ((TextBlock)badge.Child!).Text = count > 99 ? "+٩٩" : Ar.Num(count);
            badge.IsVisible = true;
        }
        else badge.IsVisible = false;
    }

    /// <summary>
    /// Goes through Navigate, so outside callers get the same subscription redirect and modal
    /// handling.
    /// </summary>
    public void NavigateTo(string key) => Navigate(key);

    /// <summary>The content of the current page — used to read live state
    /// (e.g. a chosen file) when other windows need it.</summary>
    public object? PageContent => this.FindControl<ContentControl>("PageHost")!.Content;

    /// <summary>Open the messaging screen pre-loaded with the given recipients.</summary>
    public void NavigateToSend(IEnumerable<(string? Class, string Phone)> recipients, string audience = "student") =>
        ShowCompose(new MessagesView(recipients) { Audience = audience });

    /// <summary>
    /// Same as the tuple overload, but takes ComposeRecipient values; both hand off to ShowCompose.
    /// </summary>
    public void NavigateToSend(IEnumerable<ComposeRecipient> recipients, string audience = "student") =>
        ShowCompose(new MessagesView(recipients) { Audience = audience });

    private void ShowCompose(MessagesView view)
    {
        // The compose view is not a nav entry, so no row stays highlighted. The page is set
        // directly rather than through Navigate, so no badge refresh follows.
        SetActiveNav(null);
        this.FindControl<TextBlock>("PageTitle")!.Text = "إرسال رسالة";
        this.FindControl<ContentControl>("PageHost")!.Content = view;
        // In narrow mode an open sidebar is closed so the new page is not covered.
        if (_narrow && _sidebarOpen) { _sidebarOpen = false; ApplySidebar(); }
    }

    private void OnTopAction(object? sender, RoutedEventArgs e)
    {
        // Top-bar buttons carry their route key in Tag; a button whose Tag is not a string does
        // nothing.
        if ((sender as Button)?.Tag is string key)
            Navigate(key);
    }

    private void OnHelpItem(object? sender, RoutedEventArgs e)
    {
        // Menu items are told apart by their header text. One header opens the update dialog, and
        // any other header gets a placeholder page with the help icon.
        if ((sender as MenuItem)?.Header is not string header) return;
        if (header == "سجل التحديثات")
            new UpdateDialog(Updater.CurrentVersion, Updater.ReleaseNotes, false)
                .ShowDialog(this);
        else
            ShowAdHoc(header, "HelpCircleOutline");
    }

    private void OnDismissBanner(object? sender, RoutedEventArgs e)
    {
        // Hiding lasts only until ApplySubscriptionGate runs again. For example, the call after
        // each successful balance refresh makes the warning banner visible again.
        var banner = this.FindControl<Border>("SubBanner");
        if (banner != null) banner.IsVisible = false;
    }

    private void ShowAdHoc(string title, string icon)
    {
        // Ad-hoc pages, like compose, have no nav row, so the highlight is cleared.
        SetActiveNav(null);
        this.FindControl<TextBlock>("PageTitle")!.Text = title;
        this.FindControl<ContentControl>("PageHost")!.Content = new Views.PlaceholderView(title, icon);
    }

    private void SetActiveNav(string? key)
    {
        // The previous row is always un-highlighted first. A null key, or a key with no button
        // such as "stages", leaves no row active.
        _active?.Classes.Remove("active");
        if (_activeKey != null && _navIcons.TryGetValue(_activeKey, out var prev))
            prev.Foreground = Tok("TextMuted");
        _active = null;
        _activeKey = null;
        if (key != null && _buttons.TryGetValue(key, out var b))
        {
            b.Classes.Add("active");
            _active = b;
            _activeKey = key;
            if (_navIcons.TryGetValue(key, out var icon))
                icon.Foreground = Tok("BrandPrimary");
        }
    }

    private void Navigate(string key)
    {
        // For example, with an expired subscription, "students" becomes "billing" while "home" and
        // "settings" pass unchanged.
        if (ApiClient.Instance.IsSubscriptionExpired && !ExpiredAllowed.Contains(key))
            key = "billing";   // subscription expired → only Home / Billing / Settings

        // modal-style actions: each opens its own window, sidebar/content unchanged
        if (key == "behaviorlog")
        {
            new Views.BehaviorLogWindow().ShowDialog(this);
            return;
        }
        if (key == "absencelog")
        {
            new Views.AttendanceLogWindow("absent").ShowDialog(this);
            return;
        }
        if (key == "latelog")
        {
            new Views.AttendanceLogWindow("late").ShowDialog(this);
            return;
        }
        if (key == "noteslog")
        {
            new Views.AttendanceLogWindow("note").ShowDialog(this);
            return;
        }
        if (key == "most")
        {
            new Views.MostReportWindow().ShowDialog(this);
            return;
        }
        if (key == "msgstatus")
        {
            new Views.MessagesLogWindow().ShowDialog(this);
            return;
        }

        SetActiveNav(key);
        // Keys outside the filtered items, such as "stages", use the raw key as their title.
        this.FindControl<TextBlock>("PageTitle")!.Text = _items.TryGetValue(key, out var it) ? it.Label : key;
        var host = this.FindControl<ContentControl>("PageHost")!;
        // Each visit builds a new view instance. Some keys share a view with a mode argument, and
        // "sheets" reuses ReportsView. The fallback reads _items[key], so a key with no case that
        // is also missing from _items throws KeyNotFoundException.
        object content = key switch
        {
            "home" => CreateHome(),
            "attendance" => new Views.AttendanceView(),
            "students" => new Views.StudentsView(),
            "teachers" => new Views.TeachersView(),
            "groups" => new Views.GroupsView(),
            "sendfile" => new Views.SendFromFileView(),
            "sendresults" => new Views.SendResultsView(),
            "stages" => new Views.StagesView(),
            "behavior" => new Views.AttendanceView("behavior"),
            "subusers" => new Views.SubUsersView(),
            "scheduled" => new Views.ScheduledMessagesView(),
            "late" => new Views.AttendanceView("late"),
            "notes" => new Views.AttendanceView("note"),
            "homework" => new Views.DailyRecordView("homework"),
            "results" => new Views.ResultsView(),
            "violations" => new Views.ViolationsView(),
            "replies" => new Views.RepliesView(),
            "templates"      => new Views.TemplatesView(),
            "whatsapp"      => new Views.WhatsAppLinkView(),
            "smsprovider"    => new Views.SmsProviderView(),
            "reports"          => new Views.ReportsView(),
            "msgreports"       => new Views.MessagesReportView(),
            "sheets"           => new Views.ReportsView(),
            "letters"          => new Views.LettersView(),
            "links"            => new Views.LinkToolsView(),
            "forms"            => new Views.FormsListView(),
            "school"         => new Views.SchoolInfoView(),
            "billing"        => new Views.BillingView(),
            "settings"       => new Views.AccountSettingsView(),
            "support"        => new Views.SupportView(),
            _ => new Views.PlaceholderView(_items[key].Label, _items[key].Icon),
        };
        host.Content = content;
        // Closes the sidebar after navigating in narrow mode so the page is visible.
        if (_narrow && _sidebarOpen) { _sidebarOpen = false; ApplySidebar(); }
        // Each navigation also refreshes the badges; the task is not awaited and swallows its own
        // failures.
        RefreshBadgesAsync();
    }

    private Views.HomeView CreateHome()
    {
        var home = new Views.HomeView();
        // Home tiles route through Navigate, so they get the same subscription redirect. A new
        // HomeView with its own subscription is created on each visit home.
        home.NavigateRequested += Navigate;
        return home;
    }
}
