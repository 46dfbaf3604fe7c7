/*
 * Builds a code-only settings screen for SMS provider accounts and drives it through
 * ApiClient.Instance. The constructor builds the control tree, then starts Load without awaiting
 * it. Load fetches the subscription context, fills the provider picker and calls RefreshList,
 * which rebuilds one row per account. The field _editId switches the single form between adding
 * (0) and editing an existing account id: StartEdit and ResetForm set that mode, and Save reads it
 * to pick the add or update call. Slow calls are wrapped in the shared LoadingOverlay, which is
 * hidden in a finally block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using Avalonia.Interactivity;
using MidaLix.Services;

namespace MidaLix.Views
{
    /// <summary>
    /// إعدادات مزوّد الرسائل: إضافة حسابات المزوّد وتعديلها واختبارها وحذفها وتعيين الحساب الافتراضي.
    ///  • قائمة المزوّدين تُملأ من سياق الاشتراك، مع إظهار الحقول المطلوبة لكل مزوّد.
    ///  • الحفظ يعقبه عرض نتيجة التحقق (الرصيد أو سبب الخطأ).
    /// </summary>
    public class SmsProviderView : UserControl
    {
        // حقول الإدخال
        private ComboBox _providerCombo;
        /// <summary>
        /// Save reads these three inputs, and StartEdit and ResetForm clear them. _key and _secret
        /// are never filled from an existing account, so editing always starts with them blank.
        /// </summary>
        private TextBox _key, _secret, _label;
        private StackPanel _form;       // نموذج الإضافة (في بطاقة)
        private StackPanel _list;       // قائمة الحسابات
        /// <summary>
        /// _keyLbl and _secretLbl come back through the out parameter of LabeledField, so
        /// SyncFields can relabel the key field when the provider changes.
        /// </summary>
        private TextBlock _secretLbl, _keyLbl, _formTitle;
        /// <summary>
        /// Holds the whole Border wrapper of the secret field, label and box together, so hiding it
        /// hides both.
        /// </summary>
        private Border _secretField;

        /// <summary>
        /// Stays null until Load finishes, so Load and SyncFields reach it through null-conditional
        /// access.
        /// </summary>
        private SmsContextDto _ctx;
        /// <summary>
        /// A nonzero value makes Save call UpdateSmsAccountAsync with this id. ResetForm sets it
        /// back to 0.
        /// </summary>
        private int _editId;            // 0 = إضافة، وإلا تعديل
        private Button _cancelEdit;
        /// <summary>
        /// A single overlay instance is layered above the scroll view in Build and reused for
        /// loading, testing and saving.
        /// </summary>
        private readonly LoadingOverlay _overlay = new LoadingOverlay();

        public SmsProviderView()
        {
            // Build must run first because Load writes into the combo box and the list that Build
            // creates.
            Content = Build();
            // The task is discarded, so the constructor returns before data arrives. The overlay
            // covers the view until Load's finally block hides it.
            _ = Load();
        }

        // ───────────────────────── بناء الواجهة ─────────────────────────
        private Control Build()
        {
            var panel = new StackPanel { Margin = new Thickness(26, 22), Spacing = 14 };

            // الرأس
            panel.Children.Add(new TextBlock
            {
                Text = "ربط مزوّد الرسائل القصيرة",
                FontSize = 23, FontWeight = FontWeight.ExtraBold,
                Foreground = Tok("TextPrimary")
            });
            panel.Children.Add(new TextBlock
            {
                Text = "أضِف حساب/حسابات مزوّد الرسائل. المزوّد المتاح محدّد حسب اشتراكك. " +
                       "الحساب الافتراضي هو الذي يُرسَل منه ويُجلب رصيده واسم مرسِله.",
                FontSize = 13.5,
                Foreground = Tok("TextMuted"),
                Margin = new Thickness(0, 0, 0, 4)
            });

            // ── بطاقة نموذج الإضافة/التعديل ──
            _form = new StackPanel { Spacing = 12, Margin = new Thickness(20, 18) };
            _formTitle = new TextBlock { Text = "إضافة حساب", FontWeight = FontWeight.ExtraBold, FontSize = 15, Foreground = Tok("BrandPrimary") };
            _form.Children.Add(_formTitle);

            // The combo box is empty at this point, because its items are added only in Load.
            _providerCombo = Green(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }); // يُملأ بعد تحميل السياق
            // Every selection change re-runs SyncFields, including the ones Load and StartEdit
            // make in code.
            _providerCombo.SelectionChanged += (_, _) => SyncFields();
            // LabeledField puts the combo box inside a StackPanel within a Border. That StackPanel
            // is the combo's Parent, which Load hides for a fixed provider.
            _form.Children.Add(LabeledField("المزوّد", _providerCombo, out _));

            _label = Green(new TextBox { Watermark = "اسم تعريفي للحساب (اختياري)" });
            _form.Children.Add(LabeledField("اسم الحساب (اختياري)", _label, out _));

            _key = Green(new TextBox { });
            _form.Children.Add(LabeledField("مفتاح الـ API", _key, out _keyLbl));

            _secret = Green(new TextBox { PasswordChar = '•' });
            // The cast holds because LabeledField always returns a Border.
            _secretField = (Border)LabeledField("السرّ (API Secret)", _secret, out _secretLbl);
            _form.Children.Add(_secretField);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 4, 0, 0) };
            var save = new Button { Classes = { "primary" }, Height = 42, Content = IconText(MaterialIconKind.LinkVariantPlus, "إضافة الحساب", Brushes.White), Padding = new Thickness(18, 0) };
            save.Click += async (_, _) => await Save();
            _cancelEdit = new Button { Content = "إلغاء التعديل", Classes = { "secondary" }, Height = 42, IsVisible = false };
            // Cancelling only clears the form and leaves edit mode. It makes no server call.
            _cancelEdit.Click += (_, _) => ResetForm();
            btnRow.Children.Add(save);
            btnRow.Children.Add(_cancelEdit);
            _form.Children.Add(btnRow);

            panel.Children.Add(new Border
            {
                Background = Tok("CardBg"), BorderBrush = Tok("CardBorder"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Child = _form
            });

            // ── قائمة الحسابات ──
            panel.Children.Add(new TextBlock { Text = "الحسابات المضافة", FontSize = 15, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary"), Margin = new Thickness(0, 4, 0, 0) });
            _list = new StackPanel { Spacing = 0 };
            panel.Children.Add(new Border
            {
                Background = Tok("CardBg"), BorderBrush = Tok("CardBorder"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(8), Child = _list
            });

            // A Panel draws its children on top of each other, so the overlay added second covers
            // the scrolling content.
            var root = new Panel();
            root.Children.Add(new ScrollViewer { Content = panel });
            root.Children.Add(_overlay);
            return root;
        }

        // ───────────────────────── التحميل ─────────────────────────
        private async Task Load()
        {
            _overlay.Show("جارٍ التحميل…");
            try
            {
                // Login is ensured before the context is requested.
                await ApiClient.Instance.EnsureLoginAsync();
                _ctx = await ApiClient.Instance.GetSmsContextAsync();

                _providerCombo.Items.Clear();
                // A null context yields an empty picker instead of an exception at this line.
                foreach (var p in _ctx?.Providers ?? Array.Empty<SmsProviderOptionDto>())
                    _providerCombo.Items.Add(new ComboBoxItem { Content = p.Name, Tag = p.Key });
                // When items exist, selecting the first one raises SelectionChanged and so runs
                // SyncFields.
                _providerCombo.SelectedIndex = 0;
                // إن كان الاشتراك مقفلاً على مزوّد واحد يُخفى حقل اختيار المزوّد.
                if (_providerCombo.Parent is Control pc) pc.IsVisible = !(_ctx?.FixedProvider ?? false);

                // Called directly as well, so the fields match the selection even if setting the
                // index raised no change event.
                SyncFields();
                // Awaited inside the try block, so the overlay stays until the account list is
                // drawn.
                await RefreshList();
            }
            finally { _overlay.Hide(); }
        }

        /// <summary>إظهار الحقول المطلوبة للمزوّد المختار فقط.</summary>
        private void SyncFields()
        {
            // Falls back to a hard-coded provider key when nothing is selected or the item's Tag
            // is not a string.
            string key = (_providerCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "4jawaly";
            // With no context or no matching provider, only an API key is assumed. For example,
            // Fields {"apiKey","apiSecret"} shows the secret box, while {"apiKey"} hides it.
            var fields = _ctx?.Providers.FirstOrDefault(p => p.Key == key)?.Fields ?? new[] { "apiKey" };
            bool needsSecret = fields.Contains("apiSecret");
            _secretField.IsVisible = needsSecret;
            // تسمية واضحة لكل مزوّد
            _keyLbl.Text = key == "madar" ? "رمز الـ API (Bearer Token)" : "مفتاح الـ API (API Key)";
        }

        /// <summary>
        /// Rebuilds the list from scratch on each call. Every row action ends by calling this
        /// method, so badges and the default star reflect the server's current state.
        /// </summary>
        private async Task RefreshList()
        {
            var accounts = await ApiClient.Instance.GetSmsAccountsAsync();
            _list.Children.Clear();
            // An empty result shows a centred placeholder line instead of rows.
            if (accounts.Count == 0)
            {
                _list.Children.Add(new TextBlock { Text = "لا توجد حسابات بعد — أضِف حساباً من الأعلى.", FontSize = 13.5, Foreground = Tok("TextFaint"), Margin = new Thickness(8, 26), HorizontalAlignment = HorizontalAlignment.Center });
                return;
            }
            foreach (var a in accounts) _list.Children.Add(Row(a));
        }

        /// <summary>
        /// Builds one account row: a grid with text in the stretching first column and action
        /// buttons in the auto-sized second, followed by a one-pixel divider.
        /// </summary>
        private Control Row(SmsAccountDto a)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(8, 8) };
            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };

            // For example, a label "Main" gives "<provider name> — Main". A null or whitespace
            // label gives the provider name alone.
            string title = ProviderName(a.Provider) + (string.IsNullOrWhiteSpace(a.Label) ? "" : " — " + a.Label);
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            if (a.IsDefault)
                nameRow.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Star, Width = 16, Height = 16, Foreground = Tok("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center });
            nameRow.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 13.5, Foreground = Tok("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
            (string badgeBg, string badgeFg, string badgeText) = a.Status switch
            {
                "connected" => ("#DCFCE7", "#15803D", "متصل"),
                "error" => ("#FEE2E2", "#DC2626", "خطأ"),
                _ => ("#FFF7ED", "#C2620E", "غير مفعّل")
            };
            // The colours and text come from the Status switch above. Any status other than
            // "connected" or "error" falls into the third case.
            nameRow.Children.Add(new Border
            {
                Background = Brush.Parse(badgeBg), CornerRadius = new CornerRadius(7), Padding = new Thickness(9, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = badgeText, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse(badgeFg) }
            });
            if (a.IsDefault)
                nameRow.Children.Add(new Border
                {
                    Background = Tok("BrandTint"), CornerRadius = new CornerRadius(7), Padding = new Thickness(9, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = "افتراضي", FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Tok("CountChipText") }
                });
            left.Children.Add(nameRow);

            // Connected accounts show their balance and senders, and other accounts show LastError
            // or a dash. The int cast truncates, so a balance of 12.9 shows as 12. An empty
            // Senders array shows a dash.
            string meta = a.Status == "connected"
                ? $"الرصيد: {Ar.Num((int)a.Balance)}  •  المرسِلون: {(a.Senders.Length > 0 ? string.Join("، ", a.Senders) : "—")}"
                : (a.LastError ?? "—");
            left.Children.Add(new TextBlock { Text = meta, FontSize = 12, Foreground = Tok("TextFaint"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });

            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            var acts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            // The set-default button appears only on accounts that are not already the default.
            if (!a.IsDefault)
                acts.Children.Add(MiniIcon(MaterialIconKind.StarOutline, "افتراضي", "BrandPrimary", async () =>
                {
                    await ApiClient.Instance.SetDefaultSmsAccountAsync(a.Id);
                    await RefreshList();
                }));
            acts.Children.Add(MiniIcon(MaterialIconKind.TestTube, "اختبار", "TextSecondary", async () =>
            {
                // The test result is not read here. Refreshing the list brings in the updated
                // status badge and meta line.
                _overlay.Show("جارٍ الاختبار…"); try { await ApiClient.Instance.TestSmsAccountAsync(a.Id); await RefreshList(); } finally { _overlay.Hide(); }
            }));
            // Editing makes no server call, so the callback returns an already completed task.
            acts.Children.Add(MiniIcon(MaterialIconKind.Pencil, "تعديل", "BrandPrimary", () => { StartEdit(a); return Task.CompletedTask; }));
            acts.Children.Add(MiniIcon(MaterialIconKind.Trash, "حذف", "Danger", async () =>
            {
                // Nothing is deleted unless the dialog returns true. When the view has no hosting
                // Window, Confirm returns false.
                if (!await Confirm("حذف هذا الحساب؟")) return;
                await ApiClient.Instance.DeleteSmsAccountAsync(a.Id);
                await RefreshList();
            }));
            Grid.SetColumn(acts, 1);
            grid.Children.Add(acts);

            var wrap = new StackPanel();
            wrap.Children.Add(grid);
            wrap.Children.Add(new Border { Height = 1, Background = Tok("RowDivider") });
            return wrap;
        }

        // ───────────────────────── النموذج ─────────────────────────
        private void StartEdit(SmsAccountDto a)
        {
            // From here on, Save calls the update method with this account id.
            _editId = a.Id;
            _formTitle.Text = "تعديل الحساب";
            _label.Text = a.Label ?? "";
            // The credentials are blanked, and the watermark says an empty key keeps the stored
            // one. Save requires a key only when adding.
            _key.Text = ""; _key.Watermark = "اتركه فارغاً للإبقاء على المفتاح الحالي";
            _secret.Text = "";
            // تثبيت المزوّد في حالة التعديل
            for (int i = 0; i < _providerCombo.Items.Count; i++)
                if ((_providerCombo.Items[i] as ComboBoxItem)?.Tag as string == a.Provider) { _providerCombo.SelectedIndex = i; break; }
            // The provider stays locked while editing, since UpdateSmsAccountAsync takes no
            // provider argument. ResetForm re-enables it. If no item matches the account's
            // provider, the selection is left as it was.
            _providerCombo.IsEnabled = false;
            _cancelEdit.IsVisible = true;
            // Called explicitly because the selected index may already match the account's
            // provider, in which case no SelectionChanged event fires.
            SyncFields();
        }

        private void ResetForm()
        {
            // The provider selection and the visible fields are left as they were; only the mode
            // and the text are reset.
            _editId = 0;
            _formTitle.Text = "إضافة حساب";
            _label.Text = ""; _key.Text = ""; _secret.Text = "";
            _key.Watermark = "";
            _providerCombo.IsEnabled = true;
            _cancelEdit.IsVisible = false;
        }

        private async Task Save()
        {
            // Uses the same fallback key as SyncFields.
            string provider = (_providerCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "4jawaly";
            // Adding needs a non-blank key, while editing may leave it blank.
            if (_editId == 0 && string.IsNullOrWhiteSpace(_key.Text))
            {
                await Info("تنبيه", "يرجى إدخال بيانات الاعتماد."); return;
            }
            _overlay.Show(_editId == 0 ? "جارٍ الإضافة والتحقق…" : "جارٍ التعديل والتحقق…");
            try
            {
                SmsAccountDto res;
                if (_editId == 0)
                    res = await ApiClient.Instance.AddSmsAccountAsync(provider, _label.Text?.Trim(), _key.Text?.Trim(), _secret.Text?.Trim());
                else
                    res = await ApiClient.Instance.UpdateSmsAccountAsync(_editId, _label.Text?.Trim(), _key.Text?.Trim(), _secret.Text?.Trim());

                // A null result leaves the form in its current mode and content, so the user can
                // retry.
                if (res is null) { await Info("تعذّر", "تعذّر حفظ الحساب."); return; }
                // The form is reset and the list refreshed before the result dialog, and the
                // overlay stays up until the finally block after that dialog closes.
                ResetForm();
                await RefreshList();

                if (res.Status == "connected")
                    await Info("تم ✓", $"تم ربط الحساب بنجاح (الرصيد: {Ar.Num((int)res.Balance)}).");
                else
                    await Info("تنبيه", $"تم الحفظ لكن تعذّر التحقق: {res.LastError ?? "راجع البيانات."}");
            }
            finally { _overlay.Hide(); }
        }

        // ───────────────────────── مساعدات واجهة ─────────────────────────
        private static string ProviderName(string p) => p == "madar" ? "المدار التقني" : "4Jawaly (فورجوالي)";

        /// <summary>
        /// Wraps a caption above the given control in a Border. The caption is handed back through
        /// lbl so it can be relabeled later.
        /// </summary>
        private static Control LabeledField(string label, Control c, out TextBlock lbl)
        {
            lbl = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") };
            return new Border
            {
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children = { lbl, c }
                }
            };
        }

        /// <summary>
        /// Applies the shared input look to text boxes and combo boxes, and passes other control
        /// types through unchanged. It returns the same instance, so it can wrap a constructor
        /// inline.
        /// </summary>
        private static T Green<T>(T c) where T : Control
        {
            switch (c)
            {
                case TextBox tb:
                    tb.Height = 42; tb.CornerRadius = new CornerRadius(10); tb.FontSize = 13.5;
                    tb.Background = Tok("InputBg"); tb.BorderBrush = Tok("InputBorder");
                    tb.VerticalContentAlignment = VerticalAlignment.Center;
                    tb.Padding = new Thickness(13, 0); break;
                case ComboBox cb:
                    cb.Height = 42; cb.CornerRadius = new CornerRadius(10); cb.FontSize = 13.5;
                    cb.Background = Tok("InputBg"); cb.BorderBrush = Tok("InputBorder");
                    cb.VerticalContentAlignment = VerticalAlignment.Center; break;
            }
            return c;
        }

        private static Button Mini(string text, string color, Func<Task> onClick)
        {
            var b = new Button
            {
                Content = text, FontSize = 11.5, Padding = new Thickness(9, 4),
                Background = Brushes.White, Foreground = Brush.Parse(color),
                BorderBrush = Brush.Parse("#e0e3e8"), BorderThickness = new Thickness(1),
            };
            b.Click += async (_, _) => await onClick();
            return b;
        }

        /// <summary>
        /// Makes a small outlined action button, where one colour token drives both the icon and
        /// the text colour.
        /// </summary>
        private static Button MiniIcon(MaterialIconKind kind, string text, string colorKey, Func<Task> onClick)
        {
            var col = Tok(colorKey);
            var b = new Button
            {
                Content = IconText(kind, text, col, 15), FontSize = 12,
                Height = 32, Padding = new Thickness(10, 0),
                Background = Brushes.White, Foreground = col,
                BorderBrush = Tok("InputBorder"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
            };
            b.Click += async (_, _) => await onClick();
            return b;
        }

        /// <summary>
        /// Looks up a brush by key in the application resources. A missing resource, or one that is
        /// not a brush, yields gray.
        /// </summary>
        private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;

        /// <summary>
        /// Builds a horizontal icon-plus-text row. The size sets the icon's width and height and
        /// defaults to 16.
        /// </summary>
        private static Control IconText(MaterialIconKind kind, string text, IBrush fg, double size = 16) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
            }
        };

        /// <summary>
        /// Shows a dialog with one button. Without a hosting Window it returns a completed task at
        /// once, so callers continue without a message.
        /// </summary>
        private Task Info(string t, string m)
        {
            if (TopLevel.GetTopLevel(this) is not Window w) return Task.CompletedTask;
            return new ConfirmDialog(t, m, confirmText: "حسناً", cancelText: null).ShowDialog<bool>(w);
        }

        /// <summary>
        /// Shows a yes/no dialog and returns its boolean result. Without a hosting Window it
        /// returns false, which callers treat as a refusal.
        /// </summary>
        private async Task<bool> Confirm(string m)
        {
            if (TopLevel.GetTopLevel(this) is not Window w) return false;
            return await new ConfirmDialog("تأكيد", m, confirmText: "نعم").ShowDialog<bool>(w);
        }
    }
}
