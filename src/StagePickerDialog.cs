/*
 * Shows a borderless, right-to-left dialog that signs in, fetches the stages from the API and
 * lists one button per stage; clicking a button closes the dialog with that stage's Id, and Escape
 * closes it with null. The constructor builds the fixed layout and then starts LoadAsync without
 * awaiting it, so the list panel stays empty until the fetch finishes and fills it. Tok looks up
 * theme brushes by key, falling back to gray.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

public class StagePickerDialog : FormDialog
{
    // Standard order for the known stages; unknown stages follow alphabetically.
    private static readonly string[] Order = new[]
    {
        "المرحلة الابتدائية",
        "المرحلة المتوسطة",
        "المرحلة الثانوية",
        "رياض الأطفال",
    };

    private readonly StackPanel _list;

    public StagePickerDialog()
    {
        Title = "اختر المرحلة";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var body = new StackPanel { Margin = new Thickness(22, 20), Spacing = 12 };
        body.Children.Add(new TextBlock
        {
            Text = "اختر المرحلة",
            FontSize = 19,
            FontWeight = FontWeight.ExtraBold,
            Foreground = Tok("TextPrimary"),
        });
        body.Children.Add(new TextBlock
        {
            Text = "اختر المرحلة التي تريد العمل عليها — يمكنك التغيير لاحقاً من الأعلى.",
            FontSize = 13.5,
            Foreground = Tok("TextMuted"),
            TextWrapping = TextWrapping.Wrap,
        });
        _list = new StackPanel { Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        body.Children.Add(_list);

        // Closing with null gives a result that is distinct from every stage Id.
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(null); };

        Content = new Border
        {
            Background = Brushes.White,
            BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Margin = new Thickness(16),
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = body,
        };
        // A constructor cannot await, so loading runs in the background while the window is
        // already shown.
        _ = LoadAsync();
    }

    /// <summary>
    /// If there is no application, the key is missing or the resource is not a brush, this returns
    /// gray instead of null.
    /// </summary>
    private static IBrush Tok(string k) =>
        Application.Current?.FindResource(k) is IBrush b ? b : Brushes.Gray;

    private async Task LoadAsync()
    {
        await ApiClient.Instance.EnsureLoginAsync();
        var stages = await ApiClient.Instance.GetStagesAsync();
        // Names not in Order get int.MaxValue, so they come after all known stages and ThenBy
        // sorts them by name among themselves.
        stages = stages
            .OrderBy(s => { int i = Array.IndexOf(Order, s.Name); return i < 0 ? int.MaxValue : i; })
            .ThenBy(s => s.Name)
            .ToList();

        // Clearing first ensures the panel holds only this load's results.
        _list.Children.Clear();
        // With no stages there are no buttons, so the only way to close is Escape, which returns
        // null.
        if (stages.Count == 0)
        {
            _list.Children.Add(new TextBlock { Text = "لا توجد مراحل.", Foreground = Tok("TextFaint") });
            return;
        }
        foreach (var stg in stages)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(new MaterialIcon { Kind = MaterialIconKind.SchoolOutline, Width = 18, Height = 18, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = stg.Name, VerticalAlignment = VerticalAlignment.Center });

            var btn = new Button
            {
                Classes = { "primary" },
                Content = row,
                Height = 44,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(14, 0),
            };
            // Each handler captures the Id of its own stage.
            int id = stg.Id;
            btn.Click += (_, _) => Close(id);
            _list.Children.Add(btn);
        }
    }
}
