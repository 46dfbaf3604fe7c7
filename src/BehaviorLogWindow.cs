using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using MidaLix.Services;

namespace MidaLix.Views
{
    /// <summary>
    /// نافذة سجل السلوك والمواظبة — flow-scoped. تفتح من زر "السلوك" في نافذة الطالب أو
    /// من عرض المتابعة. تحمل نفس مكوّن السجل المشترك
    /// (<see cref="BehaviorLogView"/>)، والعملة تتبع طالب النافذة — لا شريط
    /// عملة تحت العرض عند فتحه هنا.
    /// </summary>
    public class BehaviorLogWindow : Window
    {
        public BehaviorLogWindow()
        {
            Title = "سجل السلوك والمواظبة";
            Width = 1300; Height = 820;
            MinWidth = 900; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
            Background = Brushes.White;
            Content = new BehaviorLogView();
            // Registers the feedback button with a title getter rather than a fixed string, so it
            // reports the current window title and falls back to "—" if Title is null.
            FeedbackButton.Attach(this, () => Title ?? "—");
            // Runs after Content is set, so the fit-to-owner sizing applies to the finished window
            // instead of the 1300x820 defaults above.
            Ui.FitToOwner(this);
            // Esc = close, same as every other modal.
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        }
    }
}
