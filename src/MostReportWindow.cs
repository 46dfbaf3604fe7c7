/*
 * Shows a MostReportView as the whole content of a right-to-left window that uses the Rubik font
 * and is centred on its owner. Escape closes it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;

namespace MidaLix.Views;

/// <summary>تقرير «الأكثر» (غياب / تأخير / مخالفات).</summary>
public class MostReportWindow : Window
{
    public MostReportWindow()
    {
        Title = "الأكثر (غياب / تأخير / مخالفات)";
        Width = 1180; Height = 820; MinWidth = 860; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        Background = Brushes.White;
        Content = new MostReportView();
        // The feedback button is given a callback rather than a fixed string, so it reads the
        // title at the time it is called and gets a dash when the title is null.
        FeedbackButton.Attach(this, () => Title ?? "—");
        Ui.FitToOwner(this);
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }
}
