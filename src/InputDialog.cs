/*
 * Builds a frameless, right-to-left window that asks for one line of text under a title and a
 * label, with the text box prefilled from the initial value. The Save button, or Enter inside the
 * text box, goes through Commit, which closes the window with the trimmed text. Cancel or Escape
 * closes it with null, so the caller gets either a non-empty string or null.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;

namespace MidaLix.Views
{
    public class InputDialog : FormDialog
    {


        /// <summary>
        /// Created once in the constructor and read by Commit.
        /// </summary>
        private readonly TextBox _input;

        /// <summary>
        /// Same lookup as in InputAlertDialog: a theme brush by key, with Gray when the key is
        /// missing or the resource is not a brush.
        /// </summary>
        private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;

        public InputDialog(string title, string label, string initial = "", string placeholder = "")
        {
            Title = title;
            Width = 400;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
            FontSize = 13;
            Background = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            WindowDecorations = WindowDecorations.None;

            var root = new StackPanel { Margin = new Thickness(24, 22), Spacing = 14 };
            root.Children.Add(new TextBlock
            {
                Text = title, FontSize = 19, FontWeight = FontWeight.ExtraBold,
                Foreground = Tok("TextPrimary")
            });

            var fieldCol = new StackPanel { Spacing = 6 };
            fieldCol.Children.Add(new TextBlock
            {
                Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold,
                Foreground = Tok("TextSecondary")
            });
            _input = new TextBox
            {
                Text = initial, Watermark = placeholder,
                Height = 44, CornerRadius = new CornerRadius(10),
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(13, 0), FontSize = 13.5,
                Background = Brush.Parse("#F8FAFC"),
                BorderBrush = Tok("InputBorder")
            };
            fieldCol.Children.Add(_input);
            root.Children.Add(fieldCol);

            // Because this row is left-to-right and left-aligned, the buttons appear in the order
            // they are added, starting from the left: Cancel, then Save.
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 10,
                Margin = new Thickness(0, 2, 0, 0),
                FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left
            };
            var okBtn = new Button
            {
                Content = "حفظ", Classes = { "primary" }, Height = 42, Padding = new Thickness(22, 0),
                FontSize = 14, FontWeight = FontWeight.Bold, HorizontalContentAlignment = HorizontalAlignment.Center
            };
            okBtn.Click += (_, _) => Commit();
            var cancelBtn = new Button
            {
                Content = "إلغاء", Classes = { "secondary" }, Height = 42, Padding = new Thickness(22, 0),
                FontSize = 14, FontWeight = FontWeight.Bold, HorizontalContentAlignment = HorizontalAlignment.Center
            };
            cancelBtn.Click += (_, _) => Close(null);
            row.Children.Add(cancelBtn);
            row.Children.Add(okBtn);
            root.Children.Add(row);

            // Enter is handled on the text box itself so that it submits the typed value; Escape
            // is handled at window level and cancels.
            _input.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) Commit();
            };
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) Close(null);
            };

            // Same card layout as InputAlertDialog, except that the border colour is a fixed value
            // rather than a theme resource.
            Content = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brush.Parse("#D8E0DC"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                ClipToBounds = true, Margin = new Thickness(16),
                BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
                Child = root
            };
        }

        /// <summary>
        /// Trims the text and closes only when something remains. For example, "  Notes " closes
        /// with "Notes", while an empty or all-space entry leaves the dialog open with no message.
        /// </summary>
        private void Commit()
        {
            var t = _input.Text?.Trim();
            if (!string.IsNullOrEmpty(t)) Close(t);
        }
    }
}
