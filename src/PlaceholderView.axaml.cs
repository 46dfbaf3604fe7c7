/*
 * Shows a centred placeholder for a section: an icon badge, the given title and a fixed
 * under-construction message. The icon name arrives as a string and is parsed into a Material icon
 * kind. Colours come from application brush resources, with gray as the fallback.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

/// <summary>شاشة مؤقتة للأقسام قيد الإنشاء.</summary>
public class PlaceholderView : UserControl
{
    private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;

    public PlaceholderView(string title, string iconKind)
    {
        var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 12 };

        // TryParse with no ignore-case flag is case-sensitive. A name that doesn't exactly match a
        // MaterialIconKind member, such as a misspelling, falls back to ViewModule instead of
        // throwing.
        var parsed = Enum.TryParse<MaterialIconKind>(iconKind, out var kind) ? kind : MaterialIconKind.ViewModule;

        // A 72-unit rounded badge with a 34-unit icon centred inside it.
        sp.Children.Add(new Border
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(18),
            Background = Tok("BrandTint"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new MaterialIcon
            {
                Kind = parsed,
                Width = 34,
                Height = 34,
                Foreground = Tok("BrandPrimary"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        sp.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Tok("TextPrimary"), HorizontalAlignment = HorizontalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = "هذا القسم قيد الإنشاء — سنبنيه في الخطوة القادمة", FontSize = 14, Foreground = Tok("TextMuted"), HorizontalAlignment = HorizontalAlignment.Center });

        Content = sp;
    }
}
