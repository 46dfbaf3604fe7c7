/*
 * Helpers for account views: one looks up a brush resource by key with a gray fallback, the other
 * builds a vertically centered row of a Material icon followed by text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views
{
    internal static class AccountIcons
    {
        public static IBrush Tok(string key)
        {
            // A missing key and a resource that is not a brush both give null, so either falls
            // back to gray.
            IBrush? b = Application.Current!.FindResource(key) as IBrush;
            return b ?? Brushes.Gray;
        }

        /// <summary>
        /// size sets only the icon's width and height; the text keeps its inherited font size.
        /// </summary>
        public static Control IconLabel(MaterialIconKind kind, string text, IBrush iconColor, double size = 16)
        {
            var sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                VerticalAlignment = VerticalAlignment.Center,
            };
            sp.Children.Add(new MaterialIcon
            {
                Kind = kind,
                Width = size,
                Height = size,
                Foreground = iconColor,
                VerticalAlignment = VerticalAlignment.Center,
            });
            sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }
    }
}
