/*
 * Shows a borderless, rounded card window that either announces a required update or just lists
 * what is new, depending on the `update` flag. The constructor builds the whole visual tree in
 * code. Release notes pass through CleanNotes before display, and theme colours come from Tok.
 * When the window opens it dims the owner through a scrim token, and it disposes that token when
 * it closes. The button and the Enter key both close the window with a result of true.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views
{
    // Branded update prompt. Used both for
    // short-lived notifications ("what's new") and to gate an available update.
    public class UpdateDialog : Window
    {
        /// <summary>
        /// Holds the disposable returned by Modal.AttachScrim; Closed disposes it and sets it back
        /// to null, so nothing is left attached to the owner after the dialog goes away.
        /// </summary>
        private IDisposable _scrim;

        /// <summary>
        /// `update` switches every mode-dependent text and adds the download notice; `version` is
        /// concatenated into the subtitle as is, so a null version shows as nothing.
        /// </summary>
        public UpdateDialog(string version, string notes, bool update = true)
        {
            Title = update ? "تحديث جديد" : "ما الجديد في إتقان";
            // Height follows the content, but the notes box is capped at MaxHeight 220, so long
            // notes scroll inside it instead of stretching the window.
            Width = 480; SizeToContent = SizeToContent.Height; CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
            FontSize = 13;
            // The transparent background and the missing decorations leave the rounded, shadowed
            // Border as the visible window; its 16-unit margin keeps room for the shadow to draw.
            Background = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            WindowDecorations = WindowDecorations.None;

            var root = new StackPanel { Margin = new Thickness(24, 22), Spacing = 14 };

            // header: icon + title + version
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 13 };
            var iconBox = new Border
            {
                Width = 46, Height = 46, CornerRadius = new CornerRadius(12),
                Background = Tok("BrandTint"), VerticalAlignment = VerticalAlignment.Top,
                Child = new MaterialIcon { Kind = MaterialIconKind.CloudDownloadOutline, Width = 26, Height = 26,
                    Foreground = Tok("BrandPrimary"), HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight }
            };
            head.Children.Add(iconBox);
            var titles = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock { Text = update ? "تحديث جديد" : "ما الجديد في إتقان", FontSize = 16, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
            titles.Children.Add(new TextBlock
            {
                Text = update ? "يتوفّر إصدار أحدث من إتقان (الإصدار " + version + ") وهو مطلوب للمتابعة." : "أنت تستخدم أحدث إصدار من إتقان (الإصدار " + version + ").",
                FontSize = 13, Foreground = Tok("TextSecondary"), TextWrapping = TextWrapping.Wrap, MaxWidth = 360
            });
            head.Children.Add(titles);
            root.Children.Add(head);

            // "what's new" from the release notes (cleaned to plain lines)
            string whatsNew = CleanNotes(notes);
            root.Children.Add(new TextBlock { Text = "أبرز التغييرات في هذا التحديث:", FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
            var notesBox = new Border
            {
                Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(13, 11), MaxHeight = 220,
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new SelectableTextBlock
                    {
                        Text = string.IsNullOrWhiteSpace(whatsNew) ? "تحسينات عامة وإصلاح أخطاء." : whatsNew,
                        FontSize = 13, Foreground = Tok("TextPrimary"), TextWrapping = TextWrapping.Wrap, LineHeight = 22
                    }
                }
            };
            root.Children.Add(notesBox);

            if (update)
                root.Children.Add(new TextBlock { Text = "سيُنزَّل التحديث الآن ثم يُعاد تشغيل البرنامج تلقائيًّا.", FontSize = 12, Foreground = Tok("TextMuted"), TextWrapping = TextWrapping.Wrap });

            // single primary action: update now (update) / OK (just notes)
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, FlowDirection = FlowDirection.LeftToRight };
            var go = new Button { Classes = { "primary" }, Content = update ? "⬇  تحديث الآن" : "حسناً", Height = 42, Padding = new Thickness(22, 0), FontSize = 14, FontWeight = FontWeight.Bold, HorizontalContentAlignment = HorizontalAlignment.Center };
            // Close(true) hands true back as the dialog result, the same value the Enter handler
            // gives.
            go.Click += (_, _) => Close(true);
            row.Children.Add(go);
            root.Children.Add(row);

            // branded card
            Content = new Border
            {
                Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
                BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
                Child = root
            };

            // The scrim is attached on Opened rather than in the constructor because Owner is only
            // assigned once the window is shown with a parent.
            Opened += (_, _) =>
            {
                // Dim the owner window while the dialog is open.
                if (Owner is Window owner) _scrim = Modal.AttachScrim(owner);
            };
            Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
            KeyDown += (_, e) => { if (e.Key == Key.Enter) Close(true); };
        }

        /// <summary>
        /// Looks up a theme resource by key; a missing key or a resource that is not a brush falls
        /// back to gray, so the dialog still renders.
        /// </summary>
        static IBrush Tok(string k) => Application.Current.FindResource(k) as IBrush ?? Brushes.Gray;

        // Cleans raw release-note markdown into readable lines: strips heading marks
        // and turns "- " / "* " list items into bullet points.
        static string CleanNotes(string notes)
        {
            // An empty result makes the constructor show its generic fallback text instead.
            if (string.IsNullOrWhiteSpace(notes)) return "";
            // Removing '\r' first normalises CRLF input, so splitting on '\n' leaves no stray
            // carriage returns at line ends.
            string[] lines = notes.Replace("\r", "").Split('\n');
            var sb = new System.Collections.Generic.List<string>();
            foreach (string raw in lines)
            {
                string l = raw.Trim();
                // Blank lines are kept as empty entries to preserve paragraph gaps between
                // sections.
                if (l.Length == 0) { sb.Add(""); continue; }
                // Strips any run of leading '#', e.g. "## Fixes" becomes "Fixes"; because this
                // runs first, "# - item" still turns into a bullet.
                l = l.TrimStart('#').Trim();                                  // headings
                // For example, "- fixed crash" becomes "•  fixed crash"; only a dash or asterisk
                // followed by a space counts as a list item.
                if (l.StartsWith("- ") || l.StartsWith("* ")) l = "•  " + l.Substring(2).Trim();
                sb.Add(l);
            }
            // The final Trim drops blank lines at the start and end, while interior gaps stay.
            return string.Join("\n", sb).Trim();
        }

        /// <summary>
        /// Closes with result true, matching the primary button.
        /// </summary>
        private void OnCloseClick(object a, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(true);
        }

        /// <summary>
        /// Attaches the owner's scrim when an owner is set, keeping the token for OnRootClosed to
        /// dispose.
        /// </summary>
        private void OnRootOpened(object a, EventArgs e)
        {
            if (Owner is Window owner) _scrim = Modal.AttachScrim(owner);
        }

        /// <summary>
        /// The null-conditional dispose plus the reset to null make repeated calls harmless.
        /// </summary>
        private void OnRootClosed(object a, EventArgs e)
        {
            _scrim?.Dispose();
            _scrim = null;
        }

        /// <summary>
        /// Enter closes with result true, like the constructor's KeyDown handler.
        /// </summary>
        private void OnRootKeyDown(object a, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) Close(true);
        }
    }
}
