/*
 * Opens a right-to-left window that shows the attendance log view for the given mode string, picks
 * the title from that mode, and attaches a feedback button that reads the title.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using MidaLix.Services;

namespace MidaLix.Views;

public class AttendanceLogWindow : Window
{
    public AttendanceLogWindow(string mode)
    {
        // Any mode other than "note" or "late" gets the third title, but the view below still
        // receives the original string.
        Title = mode == "note" ? "سجل الملاحظات والإذونات" : mode == "late" ? "سجل التأخير" : "سجل الغياب";
        Width = 1180;
        Height = 820;
        MinWidth = 860;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = Avalonia.Media.FlowDirection.RightToLeft;
        FontFamily = new Avalonia.Media.FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        Background = Brushes.White;
        Content = new AttendanceLogView(mode);
        // The lambda reads Title when it is called and falls back to "—" if Title is null.
        FeedbackButton.Attach(this, () => Title ?? "—");
        Ui.FitToOwner(this);
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }
}
