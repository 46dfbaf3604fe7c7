using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace MidaLix.Views
{
    /// <summary>
    /// نافذة الانتظار (تُنشأ بالكود). وضعان:
    ///  - محدّد (determinate): عند تمرير true أو استدعاء SetProgress — قوس + النسبة المئوية.
    ///  - غير محدّد (indeterminate): القوس الهادئ الدائر فقط، بلا رقم.
    /// شكل المؤشّر نفسه في الوضعين (الدائرة الخلفية الهادئة + الجزء النشط القابل للتمدّد).
    /// </summary>
    public class LoadingDialog : Window
    {
        /// <summary>
        /// Dash lengths are in units of stroke thickness, so one dash-plus-gap period of 29.7 spans
        /// the ring once. Changing it changes how much of the ring a given percentage fills.
        /// </summary>
        private const double Circ = 29.7;

        private readonly Ellipse _arc;
        private readonly RotateTransform _rot;
        private readonly DispatcherTimer _timer;
        private readonly TextBlock _percent;
        private readonly TextBlock _title;
        private readonly TextBlock _msg;
        private bool _determinate;

        // الفاتح (Selvofen Design System).
        private static IBrush Tok(string k)
            => (Application.Current?.FindResource(k) as IBrush) ?? Brushes.Gray;

        /// <summary>
        /// <paramref name="determinate"/>: إن كانت النسبة معروفة منذ الإظهار ابدأ بالحالة المحدّدة
        /// (حلقة غير دائرة ونسبة مئوية) بدل العرض غير المحدّد أولًا ثمّ قلبه.
        /// </summary>
        public LoadingDialog(string title, string message, bool determinate = false)
        {
            // The ring starts rotated -90 so that zero is at the top and the arc grows clockwise
            // from there.
            _rot = new RotateTransform { Angle = -90 };
            Title = title;
            Width = 320;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            ShowInTaskbar = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            // خط عربي مضمَّن مع التطبيق.
            FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
            FontSize = 13;
            Background = Brushes.Transparent;
            // A transparent window, with no system decorations, lets only the rounded card and its
            // shadow show.
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            WindowDecorations = WindowDecorations.None;
            _determinate = determinate;

            var back = new Ellipse
            {
                Width = 104,
                Height = 104,
                Stroke = new SolidColorBrush(Color.Parse("#E6EFED")),
                StrokeThickness = 11,
            };

            _arc = new Ellipse
            {
                Width = 104,
                Height = 104,
                Stroke = Tok("BrandPrimary"),
                StrokeThickness = 11,
                StrokeLineCap = PenLineCap.Round,
                StrokeDashArray = new AvaloniaList<double> { determinate ? 0.0001 : 9.9, Circ },
                RenderTransform = _rot,
                RenderTransformOrigin = RelativePoint.Center,
            };

            _percent = new TextBlock
            {
                Text = "",
                IsVisible = determinate,
                FontSize = 30,
                FontWeight = FontWeight.ExtraBold,
                Foreground = Tok("TextPrimary"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var pwrap = new Panel
            {
                Width = 104,
                Height = 104,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { back, _arc, _percent },
            };

            _title = new TextBlock
            {
                Text = title,
                FontSize = 14.5,
                FontWeight = FontWeight.Bold,
                Foreground = Tok("TextPrimary"),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
            };

            _msg = new TextBlock
            {
                Text = message,
                FontSize = 12,
                Foreground = Tok("TextFaint"),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
            };

            var textStack = new StackPanel
            {
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { _title, _msg },
            };

            var stack = new StackPanel
            {
                Spacing = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { pwrap, textStack },
            };

            // نافذة شفّافة تمامًا مع بطاقة بيضاء + ظلّ ناعم.
            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(34, 30),
                Margin = new Thickness(14),
                BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
                Child = stack,
            };

            Content = card;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            // Each 16 ms tick adds 5 degrees, about one turn every 1.15 s. The modulo keeps the
            // angle within 0–359.
            _timer.Tick += (_, _) => _rot.Angle = (_rot.Angle + 5) % 360;
            // In determinate mode the ring stays still, so the timer only runs for the spinning
            // state. It is stopped on close so ticks do not outlive the window.
            if (!determinate) _timer.Start();
            Closed += (_, _) => _timer.Stop();
        }

        public void SetMessage(string message)
        {
            _msg.Text = message;
        }

        public void SetProgress(int done, int total)
        {
            // The switch to determinate happens once: spinning stops and the angle is reset to the
            // top. A dialog built with determinate true skips this; its percentage text is visible
            // from the start.
            if (!_determinate)
            {
                _determinate = true;
                _timer.Stop();
                _rot.Angle = -90; // يبدأ من أعلى، ثم يمتدّ مع التقدّم (clockwise)
                _percent.IsVisible = true;
            }
            // A total of zero or less is treated as 1, so the division never yields infinity or
            // NaN. The clamp then caps overshoot: done 5 of total 4 still shows 100.
            total = Math.Max(1, total);
            double pct = Math.Clamp(done * 100.0 / total, 0, 100);
            // For example, 3 of 4 gives 75%, so seg = 29.7 × 0.75 ≈ 22.3 and the gap is about 7.4.
            double seg = Circ * (pct / 100);
            _arc.StrokeDashArray = new AvaloniaList<double>
            {
                Math.Max(0.0001, seg),
                Math.Max(0.0001, Circ - seg),
            };
            // Truncation, not rounding, means 99.9% shows 99 until the work is complete.
            _percent.Text = Ar.Num((int)pct) + "٪";
            _msg.Text = $"تمت معالجة {Ar.Num(done)} من {Ar.Num(total)}…";
        }
    }
}
