/*
 * Builds a frameless, right-to-left confirmation window in code: a warning icon, the title, a
 * wrapped message and two buttons. Its result is a bool passed through Close. True comes from the
 * OK button or Enter, and false from the Cancel button or Escape. While it is open it holds the
 * disposable returned by Modal.AttachScrim for its owner window, and it releases that when the
 * window closes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views
{
    public class InputAlertDialog : Window
    {
        /// <summary>
        /// Null until the window opens with a Window owner, and set back to null on close.
        /// </summary>
        private IDisposable? _scrim;

        /// <summary>
        /// Looks up a theme brush by resource key, falling back to Gray when the key is missing or
        /// the resource is not an IBrush.
        /// </summary>
        private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;

        public InputAlertDialog(string title, string message, string okText = "حسناً", string cancelText = "إلغاء")
        {
            Title = title;
            Width = 430;
            // Width stays fixed at 430 while the height follows the content, so a longer message
            // that wraps onto more lines makes the window taller.
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
            FontSize = 13;
            // The window itself is transparent and has no frame; the visible card is the Border
            // assigned to Content below.
            Background = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            WindowDecorations = WindowDecorations.None;

            var root = new StackPanel { Margin = new Thickness(24, 22), Spacing = 14 };
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 13 };
            header.Children.Add(new Border
            {
                Width = 42, Height = 42, CornerRadius = new CornerRadius(11),
                Background = Tok("WarnBg"), VerticalAlignment = VerticalAlignment.Top,
                Child = new MaterialIcon
                {
                    Kind = MaterialIconKind.Alert, Width = 22, Height = 22,
                    Foreground = Tok("WarnIcon"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            });
            var textCol = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            textCol.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
            // MaxWidth 300 makes long messages wrap instead of pushing the header wider than the
            // fixed window.
            textCol.Children.Add(new TextBlock
            {
                Text = message, FontSize = 13, Foreground = Tok("TextSecondary"),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 300
            });
            header.Children.Add(textCol);
            root.Children.Add(header);

            // row order follows FlowDirection: leftmost = Cancel
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 10,
                FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left
            };
            var cancelBtn = new Button
            {
                Content = cancelText, Classes = { "secondary" }, Height = 42, Padding = new Thickness(20, 0),
                FontSize = 14, FontWeight = FontWeight.Bold, HorizontalContentAlignment = HorizontalAlignment.Center
            };
            cancelBtn.Click += (_, _) => Close(false);
            var okBtn = new Button
            {
                Content = okText, Classes = { "primary" }, Height = 42, Padding = new Thickness(22, 0),
                FontSize = 14, FontWeight = FontWeight.Bold, HorizontalContentAlignment = HorizontalAlignment.Center
            };
            okBtn.Click += (_, _) => Close(true);
            row.Children.Add(cancelBtn);
            row.Children.Add(okBtn);
            root.Children.Add(row);

            // The 16 margin leaves transparent room around the card for the drop shadow to draw
            // inside the window, and ClipToBounds keeps the children within the rounded corners.
            Content = new Border
            {
                Background = Brushes.White,
                BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                ClipToBounds = true, Margin = new Thickness(16),
                BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
                Child = root
            };

            // Attached on Opened because Owner is known once the window is shown; with no Window
            // owner no scrim is taken.
            Opened += (_, _) =>
            {
                if (Owner is Window o) _scrim = Modal.AttachScrim(o);
            };
            // The null-conditional covers the case where no scrim was attached.
            Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) Close(false);
                else if (e.Key == Key.Enter) Close(true);
            };
        }
    }
}
