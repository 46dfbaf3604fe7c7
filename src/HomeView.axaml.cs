/*
 * Builds the home dashboard: a greeting with today's day name and Hijri date, four stat counters,
 * and a recent-activity list. The constructor sets the greeting synchronously, then starts the
 * dashboard load without awaiting it. Once the data arrives, the counters are filled and
 * BuildActivity regenerates the activity rows in code, resolving colours by resource key through
 * Tok. Buttons report navigation through NavigateRequested using their Tag strings.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MidaLix.Services;

namespace MidaLix.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Raised with the clicked button's Tag string; nothing happens if no handler is attached.
    /// </summary>
    public event Action<string> NavigateRequested;

    public HomeView()
    {
        InitializeComponent();
        SetGreeting();
        // The task is discarded, so the view appears before the data loads and the counters keep
        // their markup values until LoadAsync completes.
        _ = LoadAsync();
    }

    private void OnAction(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a string raises the event; any other sender is ignored.
        if (sender is Button b && b.Tag is string key) NavigateRequested?.Invoke(key);
    }

    private void SetGreeting()
    {
        string name = ApiClient.Instance.CurrentUserName;
        // A null, empty or whitespace name gives the greeting without a name.
        this.FindControl<TextBlock>("Greeting").Text = string.IsNullOrWhiteSpace(name) ? "أهلاً 👋" : "أهلاً، " + name + " 👋";
        var today = DateTime.Today;
        this.FindControl<TextBlock>("DateLine").Text = Ui.DayName(today) + " " + Ui.HijriDate(today) + " — هذه نظرة سريعة على يومك";
    }

    private async Task LoadAsync()
    {
        var d = await ApiClient.Instance.GetDashboardAsync();
        // A null dashboard leaves the counters and the activity list untouched.
        if (d == null) return;

        // Control updates run on the UI thread, whichever thread the await resumed on.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            this.FindControl<TextBlock>("StatStudents").Text = Ar.Num(d.TotalStudents);
            this.FindControl<TextBlock>("StatPresent").Text = Ar.Num(d.PresentToday);
            this.FindControl<TextBlock>("StatAbsent").Text = Ar.Num(d.AbsentToday);
            this.FindControl<TextBlock>("StatMessages").Text = Ar.Num(d.MessagesToday);

            BuildActivity(d.Activity);
        });
    }

    /// <summary>
    /// A missing resource key, or a resource that is not a brush, falls back to gray.
    /// </summary>
    private static IBrush Tok(string k) => Avalonia.Application.Current.FindResource(k) as IBrush ?? Brushes.Gray;

    private void BuildActivity(List<DashboardActivityDto> items)
    {
        var panel = this.FindControl<StackPanel>("ActivityList");
        // The panel is rebuilt from scratch, so repeated loads do not duplicate rows.
        panel.Children.Clear();

        if (items.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = "لا يوجد نشاط حديث.", FontSize = 13, Foreground = Tok("TextMuted"), Margin = new Avalonia.Thickness(18, 16) });
            return;
        }

        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            var t = it.At.ToLocalTime();
            // An entry from today shows only its time; an entry from an earlier day shows its
            // Hijri date instead.
            string when = t.Date == DateTime.Today ? Ui.Time12(t.Hour, t.Minute) : Ui.HijriDate(t);
            var (icon, chip) = IconFor(it.Kind);

            var rowGrid = new Grid { Margin = new Avalonia.Thickness(18, 6) };
            rowGrid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");

            var circle = new Border
            {
                Width = 24, Height = 24, CornerRadius = new Avalonia.CornerRadius(7), Background = Tok("GradeChipBg"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 12, 0),
                Child = new MaterialIcon { Kind = icon, Width = 15, Height = 15, Foreground = Tok(chip), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
            };
            Grid.SetColumn(circle, 0); rowGrid.Children.Add(circle);

            var txt = new TextBlock { Text = it.Text, FontSize = 13.5, Foreground = Tok("TextPrimary"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxLines = 1 };
            Grid.SetColumn(txt, 1); rowGrid.Children.Add(txt);

            var tm = new TextBlock { Text = when, FontSize = 12, Foreground = Tok("TextFaint"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(10, 0, 0, 0) };
            Grid.SetColumn(tm, 2); rowGrid.Children.Add(tm);

            panel.Children.Add(rowGrid);

            // Dividers go only between rows, so three items add five children: three rows and two
            // dividers.
            if (i < items.Count - 1)
            {
                panel.Children.Add(new Border { Height = 1, Background = Tok("RowDivider") });
            }
        }
    }

    /// <summary>
    /// Returns a resource key rather than a brush, which Tok resolves; an unrecognised or null kind
    /// falls back to the information icon with the muted colour.
    /// </summary>
    private static (MaterialIconKind, string) IconFor(string kind) => kind switch
    {
        "message" => (MaterialIconKind.MessageText, "BrandPrimary"),
        "absent" => (MaterialIconKind.CloseCircle, "Danger"),
        "late" => (MaterialIconKind.ClockAlert, "WarnIcon"),
        "positive" => (MaterialIconKind.CheckCircle, "Success"),
        "behavior" => (MaterialIconKind.AlertCircle, "WarnIcon"),
        _ => (MaterialIconKind.Information, "TextMuted"),
    };
}
