/*
 * Builds a borderless, right-to-left feedback window whose rounded white card stacks two panels in
 * one Panel: the input form and a thank-you state, with only one visible at a time. The form keeps
 * its choices in fields: the type set by the chips through SelectType, a star rating in _rating,
 * and two text boxes. Star clicks and typing in the opinion box call UpdateSend, which enables the
 * send button once there is something to send. Submit posts the screen name, type, rating and
 * trimmed texts through ApiClient. On a success status it swaps the form for the thanks panel;
 * otherwise sending is re-enabled. Every themed brush is looked up in application resources
 * through Tok.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

/// <summary>
/// نافذة «طوّر إتقان»: ملاحظة عن الشاشة الحالية. بعد الإرسال تنتقل
/// الواجهة إلى حالة «شكرًا لك!» بدل إغلاقها.
/// </summary>
public class FeedbackDialog : FormDialog
{
    /// <summary>
    /// Screen name shown in the info badge and sent with the feedback; the constructor replaces a
    /// null or whitespace name with a dash, so it is never empty.
    /// </summary>
    readonly string _screen;
    /// <summary>
    /// Key of the selected chip; it starts as "suggestion", and BuildForm calls SelectType with the
    /// same key so the chip styling matches from the start.
    /// </summary>
    string _type = "suggestion";
    /// <summary>
    /// Zero means no star was chosen; star clicks set 1 to 5, and no control sets it back to zero.
    /// </summary>
    int _rating;
    /// <summary>
    /// Each chip's key together with its border and label, so SelectType can restyle all of them on
    /// every change.
    /// </summary>
    readonly List<(string key, Border box, TextBlock label)> _chips = new();
    /// <summary>
    /// Five star icons in display order; PaintStars fills index i when i is less than _rating.
    /// </summary>
    readonly MaterialIcon[] _stars = new MaterialIcon[5];
    TextBox _opinion;
    TextBox _improve;
    Button _send;
    StackPanel _form;
    StackPanel _thanks;

    /// <summary>
    /// Returns false for the base dialog's feedback-button option on this dialog.
    /// </summary>
    protected override bool ShowFeedbackButton => false;

    public FeedbackDialog(string screenName)
    {
        _screen = string.IsNullOrWhiteSpace(screenName) ? "—" : screenName;

        Title = "طوّر إتقان معنا";
        Width = 400;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        // شفافة بالكامل: تظهر البطاقة نفسها لا إطارًا مربعًا داكنًا خلفها.
        Background = Brushes.Transparent;
        // A transparent window with a transparent background and no decorations leaves only the
        // rounded card and its shadow visible.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        // Both children share the same Panel cell, so toggling IsVisible switches between form and
        // thanks in place.
        var content = new Panel();
        _form = BuildForm();
        _thanks = BuildThanks();
        // Hidden until Submit gets a success status.
        _thanks.IsVisible = false;
        content.Children.Add(_form);
        content.Children.Add(_thanks);

        // زر الهروب يغلق النافذة.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        // ClipToBounds with the 16 corner radius trims the gradient header so its corners follow
        // the card's rounding.
        Content = new Border
        {
            Background = Brushes.White,
            BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = content,
            Width = 382
        };
    }

    StackPanel BuildForm()
    {
        var root = new StackPanel();

        // ---------- الهيدر الأخضر + X البيضاء ----------
        var hero = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        // Runs diagonally from the top-left corner (offset 0) to the bottom-right corner (offset
        // 1) of the header.
        hero.GradientStops.Add(new GradientStop(Color.Parse("#0F766E"), 0));
        hero.GradientStops.Add(new GradientStop(Color.Parse("#0D5249"), 1));

        // Columns hold the icon bubble, the stretching titles and the close button; with
        // right-to-left flow, column 0 is drawn at the right edge.
        var heroRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(18, 16)
        };
        var bubble = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(11),
            Background = new SolidColorBrush(Color.Parse("#26FFFFFF")),
            Child = new MaterialIcon { Kind = MaterialIconKind.CommentQuestionOutline, Width = 22, Height = 22, Foreground = Brushes.White },
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(bubble, 0);
        heroRow.Children.Add(bubble);

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        titles.Children.Add(new TextBlock { Text = "طوّر إتقان معنا", FontSize = 16, FontWeight = FontWeight.ExtraBold, Foreground = Brushes.White, TextAlignment = TextAlignment.Right });
        titles.Children.Add(new TextBlock { Text = "رأيك يصنع الفرق", FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#CFEDE8")), TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(titles, 1);
        heroRow.Children.Add(titles);

        var closeBtn = new Button
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(9),
            Background = new SolidColorBrush(Color.Parse("#26FFFFFF")),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 16, Height = 16, Foreground = Brushes.White },
            VerticalAlignment = VerticalAlignment.Center
        };
        // Closes without sending anything.
        closeBtn.Click += (_, _) => Close();
        Grid.SetColumn(closeBtn, 2);
        heroRow.Children.Add(closeBtn);

        root.Children.Add(new Border { Background = hero, Child = heroRow });

        // ---------- الجسم الأبيض ----------
        var body = new StackPanel { Margin = new Thickness(18, 12), Spacing = 9 };

        // Badge naming the screen the feedback is about, using _screen as set by the constructor.
        body.Children.Add(new Border
        {
            Background = Tok("BrandTint"),
            BorderBrush = Tok("BrandTintBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6),
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new MaterialIcon { Kind = MaterialIconKind.InformationOutline, Width = 15, Height = 15, Foreground = new SolidColorBrush(Color.Parse("#0F5D56")), VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = "عن شاشة: " + _screen, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#0F5D56")), VerticalAlignment = VerticalAlignment.Center }
                }
            }
        });
        body.Children.Add(Lbl("نوع الملاحظة"));

        // The 8-wide columns are gaps, so the three equal chips go in columns 0, 2 and 4.
        var chipsRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*") };
        AddChip(chipsRow, 0, "suggestion", "💡", "اقتراح");
        AddChip(chipsRow, 2, "problem", "⚠\uFE0F", "مشكلة");
        AddChip(chipsRow, 4, "praise", "❤\uFE0F", "إعجاب");
        body.Children.Add(chipsRow);
        // Runs after all three chips are in _chips, so the default chip gets the selected styling
        // and the other two get the plain styling.
        SelectType("suggestion");

        body.Children.Add(Lbl("تقييمك للشاشة"));
        var starsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        for (var i = 0; i < 5; i++)
        {
            // Copies the index because a C# for-loop variable is shared by all closures; without
            // the copy, every star would see 5 after the loop and set _rating to 6.
            var idx = i;
            var star = new MaterialIcon { Kind = MaterialIconKind.StarOutline, Width = 26, Height = 26, Foreground = new SolidColorBrush(Color.Parse("#CBD5E1")) };
            _stars[i] = star;
            var starBtn = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2),
                Content = star,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            starBtn.Click += (_, _) =>
            {
                // Clicking the third star (idx 2) sets _rating to 3, and PaintStars then fills
                // stars 0 to 2.
                _rating = idx + 1;
                PaintStars();
                UpdateSend();
            };
            starsRow.Children.Add(starBtn);
        }
        body.Children.Add(starsRow);

        body.Children.Add(Lbl("رأيك في الشاشة"));
        // Any text change re-checks the send rule, so typing can enable sending even with no
        // rating.
        _opinion = Multiline("اكتب رأيك هنا…", 98);
        // الإرسال يتفعل من أول تقييم أو أول حرف.
        _opinion.TextChanged += (_, _) => UpdateSend();
        body.Children.Add(_opinion);

        body.Children.Add(Lbl("كيف نطوّرها؟ (اختياري)"));
        _improve = Multiline("اقتراحك للتطوير…", 110);
        body.Children.Add(_improve);

        _send = new Button
        {
            Classes = { "primary" },
            Height = 44,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = false, // معطّل حتى أول تقييم أو حرف
            Margin = new Thickness(0, 2, 0, 0),
            Content = IconLabel(MaterialIconKind.Send, "إرسال", Brushes.White, 17)
        };
        // The awaited Submit disables the button first, so a second click during the request finds
        // it disabled.
        _send.Click += async (_, _) => await Submit();
        body.Children.Add(_send);

        root.Children.Add(body);
        return root;
    }

    /// <summary>حالة الشكر داخل نفس النافذة.</summary>
    StackPanel BuildThanks()
    {
        // Built once and kept hidden; it needs nothing from the form because it only shows fixed
        // text and a close button.
        var panel = new StackPanel { Margin = new Thickness(26, 40), Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new Border
        {
            Width = 76,
            Height = 76,
            CornerRadius = new CornerRadius(38),
            Background = Tok("BrandTint"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new MaterialIcon
            {
                Kind = MaterialIconKind.CheckCircleOutline,
                Width = 44,
                Height = 44,
                Foreground = Tok("BrandPrimary"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        panel.Children.Add(new TextBlock { Text = "شكرًا لك!", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary"), HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock
        {
            Text = "وصلنا رأيك وسنعمل على تطوير إتقان باستمرار.",
            FontSize = 13,
            Foreground = Tok("TextSecondary"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 300
        });
        var ok = new Button
        {
            Classes = { "primary" },
            Height = 44,
            Padding = new Thickness(28, 0),
            Content = "تم",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Closes the window from the thanks state; the feedback was already sent.
        ok.Click += (_, _) => Close();
        panel.Children.Add(ok);
        return panel;
    }

    /// <summary>بطاقة نوع الملاحظة: إيموجي + نص، المختارة تتلوّن بلون العلامة الفاتح.</summary>
    void AddChip(Grid row, int col, string key, string emoji, string label)
    {
        // Emoji and label are joined into a single text separated by two spaces.
        var text = new TextBlock
        {
            Text = emoji + "  " + label,
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Tok("TextSecondary")
        };
        var box = new Border
        {
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(6, 9),
            Background = Tok("InputBg"),
            BorderBrush = Tok("InputBorder"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = text
        };
        // Pressing anywhere on the chip's border selects it, not only its text.
        box.PointerPressed += (_, _) => SelectType(key);
        Grid.SetColumn(box, col);
        row.Children.Add(box);
        // Registering the chip here is what lets SelectType find it later.
        _chips.Add((key, box, text));
    }

    void SelectType(string key)
    {
        _type = key;
        // Every chip is restyled on every call: the one whose key matches gets the brand colours
        // and all others go back to input colours, so a key matching no chip leaves none
        // highlighted.
        foreach (var (k, box, label) in _chips)
        {
            var sel = k == key;
            box.Background = sel ? Tok("BrandTint") : Tok("InputBg");
            box.BorderBrush = sel ? Tok("BrandPrimary") : Tok("InputBorder");
            label.Foreground = sel ? Tok("BrandPrimary") : Tok("TextSecondary");
        }
    }

    void PaintStars()
    {
        for (var i = 0; i < 5; i++)
        {
            // With _rating 3, indexes 0 to 2 become filled amber stars and indexes 3 and 4 go back
            // to grey outlines.
            var on = i < _rating;
            _stars[i].Kind = on ? MaterialIconKind.Star : MaterialIconKind.StarOutline;
            _stars[i].Foreground = new SolidColorBrush(Color.Parse(on ? "#F59E0B" : "#CBD5E1"));
        }
    }

    /// <summary>
    /// Sending needs non-whitespace opinion text or a rating above zero; text only in the
    /// improvement box does not enable it.
    /// </summary>
    void UpdateSend() =>
        _send.IsEnabled = !string.IsNullOrWhiteSpace(_opinion.Text) || _rating > 0;

    async Task Submit()
    {
        // Disabled for the whole request so the same feedback cannot be sent twice while waiting.
        _send.IsEnabled = false;
        // A null opinion becomes an empty string before trimming, while a null improvement text
        // stays null; the rating may be 0 when only text was given.
        var ok = await ApiClient.Instance.SubmitFeedbackAsync(_screen, _type, _rating, (_opinion.Text ?? "").Trim(), _improve.Text?.Trim());
        // Only a success status switches views; the form is not shown again and the user closes
        // the window from the thanks panel.
        if (ok.IsSuccessStatusCode)
        {
            _form.IsVisible = false;
            _thanks.IsVisible = true;
        }
        else
        {
            // Re-applies the usual rule instead of just enabling the button; the typed text and
            // rating are kept so the user can retry.
            UpdateSend();
        }
    }

    /// <summary>
    /// Shared styling for the section captions above each input.
    /// </summary>
    static TextBlock Lbl(string t) => new()
    {
        Text = t,
        FontSize = 12.5,
        FontWeight = FontWeight.SemiBold,
        Foreground = Tok("TextSecondary")
    };

    /// <summary>
    /// Accepts Return and wraps text, with content aligned to the top so text starts at the top of
    /// the fixed-height box.
    /// </summary>
    static TextBox Multiline(string watermark, double height) => new()
    {
        Watermark = watermark,
        Height = height,
        CornerRadius = new CornerRadius(10),
        FontSize = 13,
        Background = Tok("InputBg"),
        BorderBrush = Tok("InputBorder"),
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        Padding = new Thickness(10, 8),
        VerticalContentAlignment = VerticalAlignment.Top
    };

    /// <summary>
    /// Looks the key up in the current application's resources; a missing key or a resource that is
    /// not a brush gives grey instead of failing.
    /// </summary>
    static IBrush Tok(string key) =>
        Application.Current!.FindResource(key) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// The icon and text share one colour, and size sets both the width and height of the icon, 17
    /// by default.
    /// </summary>
    static Control IconLabel(MaterialIconKind kind, string text, IBrush iconColor, double size = 17) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = iconColor, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = text, Foreground = iconColor, VerticalAlignment = VerticalAlignment.Center }
            }
        };
}
