/*
 * Shows a borderless modal preview before sending: a summary of the channel, total, unique and
 * duplicate counts plus a cost line, then a sample message for one recipient. The dialog closes
 * with a string result: "all" from the send-all button, "unique" from the deduplicate button, or
 * null from cancel or Escape. The deduplicate button and its note appear only when duplicates is
 * above zero. While the dialog is open, a scrim from Modal.AttachScrim covers the owner window.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Material.Icons;

namespace MidaLix.Views;

/// <summary>تأكيد الإرسال: عدّاد الأرقام + رسالة تجربة + خيار الإرسال للفريدة فقط.</summary>
public class SendConfirmDialog : FormDialog
{
    private IDisposable? _scrim;

    /// <summary>
    /// The counts are shown as given and are not checked against each other. previewName and
    /// previewBody only fill the sample box, and costLine is printed verbatim under the counts.
    /// </summary>
    public SendConfirmDialog(int total, int unique, int duplicates, string channel,
        string previewName, string previewBody, string costLine)
    {
        Title = "معاينة الإرسال";
        Width = 480; SizeToContent = SizeToContent.Height; CanResize = false; WindowStartupLocation = WindowStartupLocation.CenterOwner; FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik"); FontSize = 13;
        Background = Brushes.Transparent; TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent }; WindowDecorations = WindowDecorations.None;

        var outer = new StackPanel { Margin = new Thickness(24, 22), Spacing = 14 };
        outer.Children.Add(new TextBlock { Text = "معاينة الإرسال", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });

        // صندوق الملخّص
        var summary = new StackPanel { Spacing = 6 };
        summary.Children.Add(StatRow("القناة", channel, Tok("TextSecondary")));
        summary.Children.Add(StatRow("إجمالي الأرقام", Views.Ar.Num(total), Tok("BrandPrimary")));
        summary.Children.Add(StatRow("أرقام فريدة", Views.Ar.Num(unique), Tok("Success")));
        // The duplicate count uses the warning brush only when it is above zero; otherwise it is
        // drawn faint.
        summary.Children.Add(StatRow("أرقام مكرّرة", Views.Ar.Num(duplicates), duplicates > 0 ? Tok("WarnIcon") : Tok("TextFaint")));
        summary.Children.Add(new TextBlock { Text = costLine, FontSize = 11.5, Foreground = Tok("TextFaint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        outer.Children.Add(new Border { Background = Tok("SubBg"), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10), Child = summary });

        // تجربة الرسالة
        outer.Children.Add(new TextBlock { Text = $"معاينة (للمستلم: {previewName})", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
        outer.Children.Add(new Border
        {
            Background = Tok("BrandTint"),
            BorderBrush = Tok("BrandTintBorderStrong"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10),
            Child = new TextBlock { Text = previewBody, FontSize = 12.5, Foreground = Tok("TextPrimary"), TextWrapping = TextWrapping.Wrap }
        });
        // The note and the unique button share the duplicates > 0 condition, so the note never
        // explains a button that is absent.
        if (duplicates > 0)
            outer.Children.Add(new TextBlock { Text = "«عدم التكرار» يرسل رسالة واحدة فقط لكل رقم (يتجاهل المكرّر).", FontSize = 11.5, Foreground = Tok("TextFaint"), TextWrapping = TextWrapping.Wrap });

        // الأزرار
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left };
        // The label repeats the total so the user sees how many messages this choice sends. For
        // example, if the caller passes total 120 and unique 105, this shows 120 and the other
        // button shows 105.
        var sendAll = new Button { Height = 44, Padding = new Thickness(18, 0), Content = $"إرسال للكل ({Views.Ar.Num(total)})" };
        sendAll.Classes.Add("primary");
        // "all" and "unique" are the result strings the caller must match; cancel and Escape give
        // null.
        sendAll.Click += (_, _) => Close("all");
        actions.Children.Add(sendAll);
        if (duplicates > 0)
        {
            // Styled inline with warning brushes instead of a style class, so it stands apart from
            // the primary and secondary buttons.
            var sendUnique = new Button { Height = 44, Padding = new Thickness(16, 0),
                Content = $"عدم التكرار ({Views.Ar.Num(unique)})",
                Background = Tok("WarnBg"), Foreground = Tok("WarnIcon"), BorderBrush = Tok("BrandTintBorderStrong"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), FontWeight = FontWeight.SemiBold };
            sendUnique.Click += (_, _) => Close("unique");
            actions.Children.Add(sendUnique);
        }
        var cancel = new Button { Content = "إلغاء", Height = 44, Padding = new Thickness(16, 0) };
        cancel.Classes.Add("secondary");
        cancel.Click += (_, _) => Close(null);
        actions.Children.Add(cancel);
        outer.Children.Add(actions);

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = outer
        };
        Content = card;

        // The scrim exists only when Owner is a Window; Closed disposes it and clears the field.
        Opened += (_, _) => { if (Owner is Window o) _scrim = Modal.AttachScrim(o); };
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(null); };
    }

    /// <summary>
    /// Builds one summary line as a two-column grid. The label sits in the star column, which takes
    /// the remaining width, and the value sits in an auto-width column sized to its text and
    /// coloured by valueColor.
    /// </summary>
    private static Control StatRow(string label, string value, IBrush valueColor)
    {
        var g = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto") };
        g.Children.Add(new TextBlock { Text = label, FontSize = 12.5, Foreground = Tok("TextSecondary") });
        var v = new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeight.Bold, Foreground = valueColor };
        Grid.SetColumn(v, 1);
        g.Children.Add(v);
        return g;
    }

    /// <summary>
    /// Resolves a theme brush by key and falls back to gray when the resource is missing or is not
    /// a brush.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;
}
