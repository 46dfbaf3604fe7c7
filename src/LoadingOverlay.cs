/*
 * A loading layer placed inside a window that covers the content and shows a ring indicator,
 * either a short arc spinning with no number or an arc filled to a percentage with the value in
 * its centre. Show and Hide work as a counter: each Show raises _depth and makes the layer
 * visible, and each Hide lowers it. The layer disappears only when the count returns to zero, so
 * overlapping jobs keep it up until the last one ends. SetPercent and SetIndeterminate switch the
 * ring between its two modes by rewriting the arc's dash pattern and starting or stopping the
 * rotation timer.
 */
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
    /// طبقة تحميل داخل النافذة (تظهر فوق المحتوى وتحجب التفاعل أثناء العملية).
    /// وضعان: غير محدّد (مؤشّر دائريّ دون قيمة بالمئة) حتى تدخل النسبة، ثم محدّد
    /// (قوس معبّأ والنسبة في الوسط). الظهور/الاختفاء بعدّاد: لو تداخلت العمليّات تبقى الطبقة حتى تنتهي الأخيرة.
    /// </summary>
    public sealed class LoadingOverlay : Border
    {
        /// <summary>
        /// The whole dash cycle of the ring. The percentage mode splits it into a drawn part and a
        /// gap that always add up to Circ.
        /// </summary>
        private const double Circ = 29.7;

        // الفاتح (Selvofen Design System).
        private static IBrush Tok(string k)
            => (Application.Current?.FindResource(k) as IBrush) ?? Brushes.Gray;

        private readonly Ellipse _arc;
        /// <summary>
        /// Shared by both modes. The timer keeps adding to Angle while spinning, and SetPercent
        /// snaps it back to -90.
        /// </summary>
        private readonly RotateTransform _rot = new RotateTransform();
        private readonly DispatcherTimer _timer;
        private readonly TextBlock _percent;
        private readonly TextBlock _label;
        private bool _indeterminate = true;
        /// <summary>
        /// Number of Show calls not yet matched by Hide. It is never allowed below zero.
        /// </summary>
        private int _depth;

        public LoadingOverlay()
        {
            // Stays hidden until the first Show.
            IsVisible = false;
            // خلفية شبه شفّافة بلون الوضع الفاتح (#EEF1F4).
            Background = new SolidColorBrush(Color.Parse("#B3EEF1F4"));
            // Keeps the layer above sibling content in the same panel.
            ZIndex = 1000;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            FlowDirection = FlowDirection.RightToLeft;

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
                StrokeDashArray = new AvaloniaList<double> { 9.9, Circ },
                RenderTransform = _rot,
                RenderTransformOrigin = RelativePoint.Center,
            };
            _rot.Angle = -90; // يبدأ التقدّم من أعلى ثم يمتدّ باتّجاه عقارب الساعة.

            _percent = new TextBlock
            {
                Text = "",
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

            _label = new TextBlock
            {
                Text = "جارٍ التحميل…",
                FontSize = 14.5,
                FontWeight = FontWeight.Bold,
                Foreground = Tok("TextPrimary"),
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            var hint = new TextBlock
            {
                Text = "يرجى الانتظار",
                FontSize = 12,
                Foreground = Tok("TextFaint"),
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            var textStack = new StackPanel
            {
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { _label, hint },
            };

            var stack = new StackPanel
            {
                Spacing = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { pwrap, textStack },
            };

            // بطاقة بيضاء بظلّ ناعم وزوايا مُدوّرة (دون إطار).
            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(40, 32),
                MinWidth = 240,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
                Child = stack,
            };

            Child = card;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            // Each tick adds 5°, so one full turn takes 72 ticks, about 1.15 s at the nominal 16
            // ms interval.
            _timer.Tick += (_, _) => _rot.Angle = (_rot.Angle + 5) % 360;
        }

        /// <summary>إظهار الطبقة قبل بدء العمل مع رسالة اختيارية والنسبة لاحقًا عبر SetPercent.</summary>
        public void Show(string? message = null)
        {
            if (message != null) _label.Text = message;
            // Every Show returns to spinning, so a nested Show wipes out a percentage that an
            // outer job had already set.
            SetIndeterminate();
            _depth++;
            if (!IsVisible) IsVisible = true;
        }

        /// <summary>يعرض القوس النشط بنسبة محدّدة (0-100) مع الرقم.</summary>
        public void SetPercent(double pct)
        {
            _indeterminate = false;
            _timer.Stop();
            // Worked example: pct 25 gives seg 7.425 and a gap of 22.275. At 100 the gap would be
            // 0, so it is floored to 0.0001.
            pct = Math.Clamp(pct, 0, 100);
            double seg = Circ * (pct / 100);
            _arc.StrokeDashArray = new AvaloniaList<double> { seg, Math.Max(0.0001, Circ - seg) };
            // Resets the angle so the filled arc starts at the top, wherever the spinning left it.
            _rot.Angle = -90;
            // The cast truncates, so 99.9 is shown as 99.
            _percent.Text = Ar.Num((int)pct) + "٪";
            _percent.IsVisible = true;
        }

        /// <summary>يعود إلى وضع الدوران غير المحدّد (قوس دائر بلا رقم).</summary>
        public void SetIndeterminate()
        {
            _indeterminate = true;
            // Clears and hides the number so the spinning arc is shown alone.
            _percent.Text = "";
            _percent.IsVisible = false;
            _arc.StrokeDashArray = new AvaloniaList<double> { 9.9, Circ };
            if (IsVisible && !_timer.IsEnabled) _timer.Start(); else _timer.Start();
        }

        /// <summary>يقلّل عدّاد العمليات، ويخفي الطبقة عند انتهاء آخر عملية (حتى لو تداخلت).</summary>
        public void Hide()
        {
            // An extra Hide with no matching Show leaves the count at zero and still hides the
            // layer and stops the timer.
            _depth = Math.Max(0, _depth - 1);
            if (_depth == 0)
            {
                IsVisible = false;
                _timer.Stop();
            }
        }
    }
}
