/*
 * Builds an Avalonia screen for managing message templates: a form at the top adds or edits a
 * template, and a card below lists the saved ones, all read and written through
 * ApiClient.Instance. The constructor builds every control and then starts Load without awaiting
 * it; Load signs in, fetches the templates and rebuilds the list rows. The form's mode lives in
 * _editId: StartEdit fills the form from a row and sets it, ResetForm clears it back to zero, and
 * Save uses it to choose between create and update before resetting and reloading. A flyout offers
 * the entries of MessageTokens.All, and choosing one inserts its token at the caret of the body
 * box.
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
using MidaLix.Services;

namespace MidaLix.Views
{
    /// <summary>
    /// القوالب الجاهزة: إضافة قوالب الرسائل وتعديلها وحذفها. القوالب نفسها تظهر في قوائم
    /// «قالب جاهز» في شاشات الإرسال.
    /// </summary>
    public class TemplatesView : UserControl
    {
        /// <summary>
        /// Build assigns these fields, and the constructor runs it first; every other method
        /// assumes Build has already run.
        /// </summary>
        private TextBox _name = null!, _body = null!;
        private TextBlock _formTitle = null!;
        private Button _cancelEdit = null!;
        private StackPanel _list = null!;
        /// <summary>0 = إضافة، وإلا رقم القالب قيد التعديل.</summary>
        private int _editId;

        public TemplatesView()
        {
            // Build must come before Load because Load writes rows into _list.
            Content = Build();
            // Load is fire-and-forget, so the list stays empty until the sign-in and fetch finish,
            // and an exception from them is not observed here.
            _ = Load();
        }

        private Control Build()
        {
            var panel = new StackPanel { Margin = new Thickness(26, 22), Spacing = 14 };
            panel.Children.Add(new TextBlock { Text = "القوالب الجاهزة", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
            panel.Children.Add(new TextBlock
            {
                Text = "احفظ نصوص الرسائل المتكرّرة مع متغيّراتها، لتختارها من «قالب جاهز» عند الإرسال.",
                FontSize = 13.5, Foreground = Tok("TextMuted"), Margin = new Thickness(0, 0, 0, 4)
            });

            var form = new StackPanel { Spacing = 12, Margin = new Thickness(20, 18) };
            _formTitle = new TextBlock { Text = "إضافة قالب", FontWeight = FontWeight.ExtraBold, FontSize = 15, Foreground = Tok("BrandPrimary") };
            form.Children.Add(_formTitle);
            _name = new TextBox { Watermark = "مثال: إشعار غياب", Height = 42, CornerRadius = new CornerRadius(10), FontSize = 13.5,
                Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(13, 0) };
            form.Children.Add(Field("اسم القالب", _name));

            _body = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 130, CornerRadius = new CornerRadius(10), FontSize = 13.5,
                Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), VerticalContentAlignment = VerticalAlignment.Top };
            // The label fills the star column and the insert-variable button sits in the Auto
            // column 1, which keeps the button at the row's end.
            var bodyHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            bodyHeader.Children.Add(new TextBlock { Text = "نص الرسالة", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary"), VerticalAlignment = VerticalAlignment.Center });
            var varBtn = VarButton();
            Grid.SetColumn(varBtn, 1);
            bodyHeader.Children.Add(varBtn);
            form.Children.Add(new StackPanel { Spacing = 6, Children = { bodyHeader, _body } });

            var save = new Button { Classes = { "primary" }, Height = 42, Padding = new Thickness(18, 0), Content = IconText(MaterialIconKind.ContentSave, "حفظ القالب", Brushes.White) };
            save.Click += async (_, _) => await Save();
            _cancelEdit = new Button { Content = "إلغاء التعديل", Classes = { "secondary" }, Height = 42, IsVisible = false };
            // Cancelling only clears the form locally; nothing is sent to the server.
            _cancelEdit.Click += (_, _) => ResetForm();
            form.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 4, 0, 0), Children = { save, _cancelEdit } });
            panel.Children.Add(Card(form));

            panel.Children.Add(new TextBlock { Text = "القوالب المحفوظة", FontSize = 15, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary"), Margin = new Thickness(0, 4, 0, 0) });
            _list = new StackPanel();
            panel.Children.Add(Card(_list, 8));
            return new ScrollViewer { Content = panel };
        }

        private async Task Load()
        {
            await ApiClient.Instance.EnsureLoginAsync();
            var templates = await ApiClient.Instance.GetTemplatesAsync();
            // The list is cleared first because Load runs again after every save and delete, and
            // the rows would otherwise be duplicated.
            _list.Children.Clear();
            if (templates.Count == 0)
            {
                _list.Children.Add(new TextBlock { Text = "لا توجد قوالب بعد — أضِف قالباً من الأعلى.", FontSize = 13.5, Foreground = Tok("TextFaint"), Margin = new Thickness(8, 26), HorizontalAlignment = HorizontalAlignment.Center });
                return;
            }
            foreach (var t in templates) _list.Children.Add(Row(t));
        }

        private Control Row(TemplateDto t)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(8, 8) };
            var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = t.Name, FontWeight = FontWeight.SemiBold, FontSize = 13.5, Foreground = Tok("TextPrimary") });
            // The preview flattens line breaks: CR is removed and LF becomes a space, so
            // "Hi\r\nthere" shows as "Hi there".
            var body = (t.Body ?? "").Replace("\r", "").Replace("\n", " ");
            // Text is cut at 90 characters, so a 120-character body shows its first 90 followed by
            // "…", and TextTrimming shortens it further when the row is narrower.
            info.Children.Add(new TextBlock { Text = body.Length <= 90 ? body : body[..90] + "…", FontSize = 12, Foreground = Tok("TextFaint"), TextTrimming = TextTrimming.CharacterEllipsis });
            grid.Children.Add(info);

            var acts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            // Editing is synchronous, so it is wrapped in a completed task to fit MiniIcon's
            // Func<Task> parameter.
            acts.Children.Add(MiniIcon(MaterialIconKind.Pencil, "تعديل", "BrandPrimary", () => { StartEdit(t); return Task.CompletedTask; }));
            acts.Children.Add(MiniIcon(MaterialIconKind.Trash, "حذف", "Danger", async () =>
            {
                // Confirm returns false when the view has no Window, so nothing is deleted in that
                // case.
                if (!await Confirm($"حذف القالب «{t.Name}»؟")) return;
                await ApiClient.Instance.DeleteTemplateAsync(t.Id);
                // If the deleted template is open in the form, the form is cleared so a later Save
                // does not send an update for the removed id.
                if (_editId == t.Id) ResetForm();
                await Load();
            }));
            Grid.SetColumn(acts, 1);
            grid.Children.Add(acts);
            return new StackPanel { Children = { grid, new Border { Height = 1, Background = Tok("RowDivider") } } };
        }

        private void StartEdit(TemplateDto t)
        {
            _editId = t.Id;
            _formTitle.Text = "تعديل القالب";
            _name.Text = t.Name;
            // CRLF is turned into LF, the same normalisation Save applies before sending.
            _body.Text = (t.Body ?? "").Replace("\r\n", "\n");
            _cancelEdit.IsVisible = true;
        }

        private void ResetForm()
        {
            _editId = 0;
            _formTitle.Text = "إضافة قالب";
            _name.Text = ""; _body.Text = "";
            _cancelEdit.IsVisible = false;
        }

        private async Task Save()
        {
            // The name is trimmed at both ends, but the body below loses only trailing whitespace,
            // so leading indentation in the message is kept.
            var name = _name.Text?.Trim() ?? "";
            var body = (_body.Text ?? "").Replace("\r\n", "\n").TrimEnd();
            // Both checks run after trimming, so a name or body made only of spaces counts as
            // empty.
            if (name.Length == 0 || body.Length == 0) { await Info("تنبيه", "يرجى كتابة اسم القالب ونصّه."); return; }
            // _editId 0 creates a new template; any other value updates that id.
            var res = _editId == 0
                ? await ApiClient.Instance.CreateTemplateAsync(name, body)
                : await ApiClient.Instance.UpdateTemplateAsync(_editId, name, body);
            // On failure the form keeps its text so the user can retry; 409 Conflict means the
            // name is already used, and any other status gets a general message.
            if (!res.IsSuccessStatusCode)
            {
                await Info("تعذّر", res.StatusCode == System.Net.HttpStatusCode.Conflict ? "يوجد قالب آخر بهذا الاسم." : "تعذّر حفظ القالب.");
                return;
            }
            // Leaving edit mode before reloading means the next Save creates a new template.
            ResetForm();
            await Load();
        }

        private Button VarButton()
        {
            var btn = new Button
            {
                Padding = new Thickness(10, 5), FontSize = 11.5, Background = Tok("BrandTint"), Foreground = Tok("BrandPrimary"),
                BorderBrush = Tok("BrandTintBorderStrong"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Content = IconText(MaterialIconKind.LightningBolt, "إدراج متغير", Tok("BrandPrimary"), 15),
            };
            var flyout = new MenuFlyout();
            // Each pair gives one menu item: the label is shown, and the token is the text that
            // gets inserted.
            foreach (var (token, label) in MessageTokens.All)
            {
                var item = new MenuItem { Header = label };
                item.Click += (_, _) => InsertToken(token);
                flyout.Items.Add(item);
            }
            btn.Flyout = flyout;
            return btn;
        }

        private void InsertToken(string token)
        {
            var text = _body.Text ?? "";
            // The caret is clamped so Insert cannot go out of range; with text "abc" and a caret
            // of 5, idx becomes 3 and the token is appended.
            var idx = Math.Clamp(_body.CaretIndex, 0, text.Length);
            _body.Text = text.Insert(idx, token);
            // This places the caret just after the token: with idx 3 and a six-character token,
            // the caret moves to 9.
            _body.CaretIndex = idx + token.Length;
            // Focus returns to the body so typing can continue at the new caret position.
            _body.Focus();
        }

        // ───────────────────────── مساعدات واجهة ─────────────────────────
        private static Border Card(Control child, double pad = 0) => new()
        {
            Background = Tok("CardBg"), BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(pad), Child = child
        };

        private static Control Field(string label, Control c) => new StackPanel
        {
            Spacing = 6,
            Children = { new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") }, c }
        };

        private static Button MiniIcon(MaterialIconKind kind, string text, string colorKey, Func<Task> onClick)
        {
            var col = Tok(colorKey);
            var b = new Button
            {
                Content = IconText(kind, text, col, 15), FontSize = 12, Height = 32, Padding = new Thickness(10, 0),
                Background = Brushes.White, Foreground = col, BorderBrush = Tok("InputBorder"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
            };
            b.Click += async (_, _) => await onClick();
            return b;
        }

        /// <summary>
        /// Looks up a brush resource by key in the application; a missing key, a resource that is
        /// not a brush, or no current Application all give gray.
        /// </summary>
        private static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

        private static Control IconText(MaterialIconKind kind, string text, IBrush fg, double size = 16) => new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
            }
        };

        private Task Info(string t, string m)
        {
            // When the view is not hosted in a Window, no message is shown and the task completes
            // at once.
            if (TopLevel.GetTopLevel(this) is not Window w) return Task.CompletedTask;
            return new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(w);
        }

        private async Task<bool> Confirm(string m)
        {
            // Returns false without a Window, so the action behind the confirmation does not run.
            if (TopLevel.GetTopLevel(this) is not Window w) return false;
            return await new ConfirmDialog("تأكيد", m, "حذف", true).ShowDialog<bool>(w);
        }
    }
}
