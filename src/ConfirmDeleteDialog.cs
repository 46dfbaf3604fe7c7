/*
 * Shows a borderless delete-confirmation card and reports the choice as a boolean dialog result:
 * true from the confirm button, false from cancel or Escape. The constructor stacks an icon
 * circle, a title quoting the item name, the consequence text, an optional warning box and then a
 * two-button row into one panel, and wraps that panel in a rounded, shadowed card. Every themed
 * colour is looked up through Tok, so the card follows the brushes the application defines and
 * falls back to grey. Callers supply the name and consequence and may override the warning and
 * both button captions.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views
{
    /// <summary>
    /// شاشة تأكيد الحذف الموحّدة — أيقونة دائرية + عنوان + الأثر + تنبيه تحذيري
    /// (اختياري) + زرّا «تأكيد الحذف»/«إلغاء». موحّد لكل موارد النظام: المرحلة،
    /// الفصل، الطالب، ولي الأمر، التسميعة، الموظف، الفرع، دور المتابعة.
    /// </summary>
    public class ConfirmDeleteDialog : Window
    {
        /// <summary>
        /// Returns Brushes.Gray when Application.Current is null, when the key is missing, or when
        /// the resource is not a brush, so a missing theme key shows grey instead of throwing.
        /// </summary>
        private static IBrush Tok(string k)
            => Avalonia.Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

        public ConfirmDeleteDialog(string itemName, string consequence,
            string? warning = null, string confirmText = "نعم، احذف", string cancelText = "إلغاء")
        {
            Title = "تأكيد الحذف";
            Width = 420; SizeToContent = SizeToContent.Height; CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
            FontSize = 13; Background = Brushes.Transparent; WindowDecorations = WindowDecorations.None;
            // The transparent window lets the 16px margin around the card show through, so the
            // rounded corners and the soft shadow are visible instead of a white rectangle.
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };

            var panel = new StackPanel { Margin = new Thickness(24, 22), Spacing = 14 };

            // أيقونة دائرية
            panel.Children.Add(new Border
            {
                Width = 56, Height = 56, CornerRadius = new CornerRadius(28),
                Background = Tok("DangerCircle"), HorizontalAlignment = HorizontalAlignment.Center,
                Child = new MaterialIcon { Kind = MaterialIconKind.DeleteOutline, Width = 28, Height = 28,
                    Foreground = Tok("Danger"), HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center }
            });

            // The name is inserted unchanged, so an empty itemName still shows the guillemets with
            // nothing between them.
            panel.Children.Add(new TextBlock
            {
                Text = "حذف «" + itemName + "»؟", FontSize = 19, FontWeight = FontWeight.ExtraBold,
                Foreground = Tok("TextPrimary"), HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = consequence, FontSize = 13, Foreground = Tok("TextSecondary"),
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 340
            });

            // تحذير اختياري (مثال: ارتباط طلاب)
            if (!string.IsNullOrWhiteSpace(warning))
            {
                // This box is added only when the warning has visible text, so null, "" or "   "
                // all leave it out and the buttons follow the consequence directly.
                var warnRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                warnRow.Children.Add(new MaterialIcon { Kind = MaterialIconKind.AlertOutline, Width = 16, Height = 16,
                    Foreground = Tok("WarnIcon"), VerticalAlignment = VerticalAlignment.Top });
                // This MaxWidth is narrower than the consequence's 340 to leave room for the 16px
                // icon, the 8px spacing and the border padding inside the card.
                warnRow.Children.Add(new TextBlock { Text = warning, FontSize = 12.5, Foreground = Tok("WarnText"),
                    TextWrapping = TextWrapping.Wrap, MaxWidth = 310 });
                panel.Children.Add(new Border
                {
                    Background = Tok("WarnBg"), BorderBrush = Tok("WarnBorder"),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 9), Child = warnRow
                });
            }

            // الأزرار
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*"), Margin = new Thickness(0, 2, 0, 0) };
            var del = new Button { Content = confirmText, Classes = { "dangerSolid" }, Height = 42,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
            del.Click += (_, _) => Close(true);
            var cancel = new Button { Content = cancelText, Classes = { "secondary" }, Height = 42,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
            cancel.Click += (_, _) => Close(false);
            // The "*,10,*" columns split the width equally around a fixed 10px gap. Under
            // RightToLeft, column 0 sits on the right, so the confirm button comes first in
            // reading order.
            Grid.SetColumn(del, 0); Grid.SetColumn(cancel, 2);
            row.Children.Add(del); row.Children.Add(cancel);
            panel.Children.Add(row);

            // بطاقة إطار بظل ناعم
            Content = new Border
            {
                Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
                BoxShadow = BoxShadows.Parse("0 30 80 -20 #80000000"), Child = panel
            };
            // Escape maps to false, the same result as cancel, and no key handler here confirms,
            // so confirming takes the delete button.
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(false); };
        }
    }
}
