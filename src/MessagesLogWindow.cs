/*
 * Shows a MessagesLogView built with "all" as the window's whole content, in a right-to-left
 * layout centered on its owner, closing on Escape.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace MidaLix.Views;

/// <summary>نافذة حالة الرسائل المرسلة — تعرض سجل الرسائل بجميع أنواعها.</summary>
public class MessagesLogWindow : Window
{
    public MessagesLogWindow()
    {
        Title = "حالة الرسائل المرسلة"; Width = 1300; Height = 820;
        MinWidth = 900; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = Avalonia.Media.FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        Background = Brushes.White;
        Content = new MessagesLogView("all");
        // Title is read when the delegate runs, not now; a null title yields a dash.
        FeedbackButton.Attach(this, () => Title ?? "—");
        Ui.FitToOwner(this);
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };
    }

}
