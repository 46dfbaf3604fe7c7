/*
 * Collects the current password and a new one typed twice, checks the new one locally, then sends
 * the current and new values through the shared ApiClient instance and closes with a boolean
 * dialog result. The constructor builds the form and keeps the three boxes, the error line and the
 * save button as fields so Save can read input and report back on the same controls. Save runs on
 * each click of the save button. It rejects bad input before any network call, and otherwise
 * disables the button until the response arrives. Close(true) is reached only on a success status,
 * while cancel and Escape close with false.
 */
using System;
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;

namespace MidaLix.Views
{
    /// <summary>
    /// Self-service password change — CURRENT + NEW + CONFIRM. Posts to
    /// <see cref="ApiClient.ChangePasswordAsync"/>; a 400 response is shown as a wrong
    /// current password / a new one that doesn't meet the rules.
    /// </summary>
    public class ChangePasswordDialog : FormDialog
    {
        /// <summary>
        /// Only Save reads these boxes, and the confirm box is compared against the new one but
        /// never sent.
        /// </summary>
        private readonly TextBox _current, _new, _confirm;
        private readonly TextBlock _error;
        private readonly Button _save;

        public ChangePasswordDialog()
        {
            Title = "تغيير كلمة المرور";
            Width = 400; SizeToContent = SizeToContent.Height; CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
            FontSize = 13; Background = Brushes.White; WindowDecorations = WindowDecorations.None;

            var panel = new StackPanel { Margin = new Thickness(22, 20), Spacing = 12 };
            panel.Children.Add(new TextBlock { Text = "تغيير كلمة المرور", FontSize = 15, FontWeight = FontWeight.Bold });
            panel.Children.Add(Lbl("كلمة المرور الحالية")); _current = Pw(); panel.Children.Add(_current);
            panel.Children.Add(Lbl("كلمة المرور الجديدة")); _new = Pw(); panel.Children.Add(_new);
            panel.Children.Add(Lbl("تأكيد كلمة المرور الجديدة")); _confirm = Pw(); panel.Children.Add(_confirm);

            // Stays hidden until Err fills it, and Save hides it again at the start of each
            // attempt so an old message does not linger after a retry.
            _error = new TextBlock { Foreground = Brush.Parse("#f5222d"), FontSize = 12, IsVisible = false, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(_error);

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left };
            _save = new Button { Classes = { "cta" }, Content = "حفظ", Padding = new Thickness(18, 9) };
            // The async handler is guarded by Save disabling the button before the await, so a
            // second click cannot start a second request while the first is pending.
            _save.Click += async (_, _) => await Save();
            var cancel = new Button { Content = "إلغاء", Padding = new Thickness(18, 9),
                Background = Brushes.White, BorderBrush = Brush.Parse("#e9ebef"), BorderThickness = new Thickness(1) };
            cancel.Click += (_, _) => Close(false);
            row.Children.Add(_save); row.Children.Add(cancel);
            panel.Children.Add(row);

            // Escape returns false just like cancel, so the caller cannot tell the two ways of
            // dismissing apart.
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(false); };
            Content = new Border { Background = Brushes.White, BorderBrush = Brush.Parse("#9aa4b2"), BorderThickness = new Thickness(3), Child = panel };
        }

        private async System.Threading.Tasks.Task Save()
        {
            _error.IsVisible = false;
            var cur = _current.Text ?? ""; var n = _new.Text ?? "";
            // A null box becomes "", so an empty new password fails here; Length counts UTF-16
            // characters, so "abc12" (5) is rejected and "abc123" (6) passes.
            if (n.Length < 6) { Err("كلمة المرور الجديدة ٦ أحرف على الأقل."); return; }
            if (n != (_confirm.Text ?? "")) { Err("تأكيد كلمة المرور غير مطابق."); return; }
            _save.IsEnabled = false; _save.Content = "جارٍ الحفظ…";
            var res = await ApiClient.Instance.ChangePasswordAsync(cur, n);
            // Button text and state are restored only on failure, because success closes the
            // window.
            if (res.IsSuccessStatusCode) { Close(true); return; }
            _save.IsEnabled = true; _save.Content = "حفظ";
            // Any other non-success status, such as 401 or 500, gets the generic failure message
            // instead of the bad-request one.
            Err(res.StatusCode == HttpStatusCode.BadRequest
                ? "كلمة المرور الحالية غير صحيحة (أو غير مستوفية للشروط)."
                : "تعذّر تغيير كلمة المرور.");
        }

        private void Err(string m) { _error.Text = m; _error.IsVisible = true; }

        private static TextBox Pw() => new TextBox { PasswordChar = '•', VerticalContentAlignment = VerticalAlignment.Center };
        private static TextBlock Lbl(string t) => new TextBlock { Text = t, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#535760") };
    }
}
