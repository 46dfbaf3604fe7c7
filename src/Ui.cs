using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace MidaLix.Views
{
    public static class Ui
    {
        // Converts a Gregorian date to Hijri (Um al-Qura) for display; storage stays Gregorian.
        private static readonly UmAlQuraCalendar _hijri = new();

        // ── Cross-platform window sizing ──
        // Makes the dialog resizable (the OS handles the grip across Windows/macOS/Linux)
        // and, once it opens, caps its size to the parent window so it never
        // overflows it. Callers still set their comfortable
        // default Width/Height; this only enforces a safe ceiling, and re-centers.
        public static void FitToOwner(Window w)
        {
            w.CanResize = true;
            // Sizing waits for Opened because Owner is only assigned once the window is shown.
            w.Opened += (_, _) =>
            {
                if (w.Owner is Window owner)
                {
                    // Only shrinks, never grows: with a 600x500 dialog and an 800x400 owner the
                    // size becomes 600x400 and the dialog sits 100 px in from the owner's left
                    // edge and flush with its top.
                    double cap = Math.Min(w.Width, owner.Width), capH = Math.Min(w.Height, owner.Height);
                    if (cap < w.Width) w.Width = cap;
                    if (capH < w.Height) w.Height = capH;
                    // The offset mixes the owner's pixel Position with DIP sizes, so centering is
                    // exact only at 100% scaling; Math.Max keeps the dialog from starting left of
                    // or above the owner.
                    w.Position = new Avalonia.PixelPoint(
                        owner.Position.X + (int)Math.Max(0, (owner.Width - cap) / 2),
                        owner.Position.Y + (int)Math.Max(0, (owner.Height - capH) / 2));
                }
            };
        }

        // "١٤٤٧/٠٧/١٣" — Hijri date with Arabic-Indic digits, no suffix (year first).
        public static string HijriDate(DateTime d)
        {
            try
            {
                // Ar.Num gives Arabic-Indic digits, so zero-padding is done by prefixing Ar.Num(0)
                // rather than through a format string; a two-digit month like 12 is left as it is.
                static string Pad2(int n) { string s = Ar.Num(n); return s.Length >= 2 ? s : Ar.Num(0) + s; }
                // Out-of-range dates throw in UmAlQuraCalendar; the catch falls back to a
                // Gregorian yyyy/MM/dd string so display never fails.
                return $"{Ar.Num(_hijri.GetYear(d))}/{Pad2(_hijri.GetMonth(d))}/{Pad2(_hijri.GetDayOfMonth(d))}";
            }
            catch { return d.ToString("yyyy/MM/dd"); }
        }

        // (year, month, day) in the Hijri calendar for editable date segments.
        public static (int y, int m, int d) HijriParts(DateTime d)
        {
            // The fallback returns a fixed Hijri date when the date is outside the calendar's
            // supported range, so the segment editors still get valid values.
            try { return (_hijri.GetYear(d), _hijri.GetMonth(d), _hijri.GetDayOfMonth(d)); }
            catch { return (1447, 1, 1); }
        }

        // Builds a Gregorian DateTime from Hijri y/m/d (clamping the day to the month) + time.
        public static DateTime FromHijri(int y, int m, int d, int h = 0, int min = 0)
        {
            try
            {
                // Clamping keeps day 30 from throwing in a 29-day month: (y, m, 30) becomes (y, m,
                // 29).
                int dim = _hijri.GetDaysInMonth(y, m);
                if (d > dim) d = dim;
                if (d < 1) d = 1;
                return _hijri.ToDateTime(y, m, d, h, min, 0, 0);
            }
            catch { return DateTime.Today.AddHours(h).AddMinutes(min); }
        }

        // Days in a Hijri month (29/30) for clamping the day segment.
        public static int HijriDaysInMonth(int y, int m)
        {
            // 30 is the larger Hijri month length, so a clamp against it never cuts off a valid
            // day.
            try { return _hijri.GetDaysInMonth(y, m); } catch { return 30; }
        }

        // 12-hour Arabic time, e.g. "٢:٣٠ مساءً" (from a 0-23 hour + minute)
        public static string Time12(int h24, int min)
        {
            string ap = h24 >= 12 ? "مساءً" : "صباحاً";
            // 0 and 12 both map to 12, so 0:05 becomes 12:05 صباحاً and 12:05 becomes 12:05 مساءً.
            int h = h24 % 12; if (h == 0) h = 12;
            string m = Ar.Num(min); if (m.Length < 2) m = Ar.Num(0) + m;
            return $"{Ar.Num(h)}:{m} {ap}";
        }

        // From an "HH:mm" string (24-hour) → "٢:٣٠ مساءً" (Arabic 12-hour).
        public static string Time12(string hhmm)
        {
            // Unparseable or null input is returned as is, with null turned into an empty string,
            // so callers always get a string back.
            if (!TimeSpan.TryParse(hhmm, out var t)) return hhmm ?? "";
            return Time12(t.Hours, t.Minutes);
        }

        // Hijri date AND 12-hour time: "١٤٤٧/٠٧/١٣ — ٢:٣٠ مساءً"
        public static string HijriDateTime(DateTime d) => HijriDate(d) + " — " + Time12(d.Hour, d.Minute);

        // First name from a full name string.
        public static string FirstName(string name)
        {
            var p = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A blank or whitespace-only name has no parts and is returned unchanged, with null
            // becoming an empty string.
            return p.Length == 0 ? name ?? "" : p[0];
        }

        // Arabic day-of-week name for a date, e.g. "الثلاثاء".
        public static string DayName(DateTime d) =>
            d.ToString("dddd", new CultureInfo("ar-SA"));

        // Caps the window on Opened so it never exceeds the screen on
        // small laptops and lets the content scroll. Call this
        // after InitializeComponent so the card is the real child.
        public static void ConstrainToScreen(Window w, double vMargin = 0.94, double hMargin = 0.96)
        {
            w.Opened += (_, _) =>
            {
                // Work-area ceiling = the screen, shrunk by a small margin so borders, the
                // drop-shadow and the grip stay on-screen (never flush against the edge).
                var s = w.Screens?.ScreenFromVisual(w) ?? w.Screens?.Primary;
                // Screens can be null before the platform is attached, and then no cap is applied.
                if (s is { } scr)
                {
                    // WorkingArea is in physical pixels, so dividing by Scaling gives DIPs: 1080
                    // px at scale 1.5 is 720 DIP, and 720 × 0.94 gives a MaxHeight of about 677.
                    double kk = scr.Scaling <= 0 ? 1 : scr.Scaling;    // DIPs = pixels/scale
                    w.MaxHeight = (scr.WorkingArea.Height / kk) * vMargin;
                    w.MaxWidth = (scr.WorkingArea.Width / kk) * hMargin;
                }

                // Re-host the card's inner content in a ScrollViewer so the
                // content can scroll once the window tops out at MaxHeight.
                if (w.Content is Border { Child: { } inner } && inner is not ScrollViewer)
                {
                    // The child is detached first because a control can have only one visual
                    // parent, and WrapInScroll makes it the ScrollViewer's content.
                    var b = (Border)w.Content;
                    b.Child = null;
                    b.Child = WrapInScroll(inner);
                }
                else if (w.Content is Control ctl && ctl is not ScrollViewer && ctl is not Border)
                {
                    // Content is set to null before re-wrapping for the same single-parent reason;
                    // a bare Border is left alone here because the branch above handles Borders
                    // that have a child.
                    w.Content = null;
                    w.Content = WrapInScroll(ctl);
                }
            };
        }

        // A real, clickable CheckBox with a wrapping label next to it.
        // `width` constrains the whole row; `inWrap` puts it inside a WrapPanel item.
        // checkbox content SITS to the right of the box, never on top of it
        public static Control LabeledCheck(string label, bool isChecked, out CheckBox box,
                                            double? width = null, double fontSize = 12.5, bool inWrap = false)
        {
            var cb = new CheckBox
            {
                IsChecked = isChecked,
                VerticalAlignment = VerticalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight,
                Tag = label,
            };
            box = cb;

            if (inWrap)
            {
                var tb = new TextBlock
                {
                    Text = label,
                    FontSize = fontSize,
                    VerticalAlignment = VerticalAlignment.Center,
                    FlowDirection = FlowDirection.RightToLeft,
                    Margin = new Thickness(0, 0, 6, 0),
                    TextWrapping = TextWrapping.Wrap,
                };
                // A left-to-right panel with the text added before the box puts the label on the
                // left and the box on the right, while the text itself still reads right-to-left.
                var panel = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.LeftToRight, VerticalAlignment = VerticalAlignment.Center };
                if (width is double pw) panel.Width = pw;
                panel.Children.Add(tb);
                panel.Children.Add(cb);
                return panel;
            }
            else
            {
                var tb = new TextBlock
                {
                    Text = label,
                    FontSize = fontSize,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                };
                // Auto fits the box and * gives the label the remaining width, so a long label
                // wraps instead of pushing the row wider.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                if (width is double gw) grid.Width = gw;
                Grid.SetColumn(cb, 0); grid.Children.Add(cb);
                Grid.SetColumn(tb, 1); grid.Children.Add(tb);
                return grid;
            }
        }

        // The shared ScrollViewer shell (auto vertical bar, no horizontal scrolling) the
        // screens wrap their content in. Once the window is capped at the work-area
        // MaxHeight, the content scrolls rather than spilling off a laptop screen.
        internal static ScrollViewer WrapInScroll(Control inner)
        {
            var sv = new ScrollViewer { Content = inner, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
            return sv;
        }

        // ─────────────────────────────────────────────────────────────────────
        // Chunked rendering for big lists
        //
        // Why: building hundreds of full row cards on the UI thread in one
        // tight loop freezes rendering. We (1) await tiny delays between chunks so
        // the UI thread can present a frame and the LoadingDialog progress
        // animates, (2) show a modal loader with per-chunk progress above a
        // threshold so the user sees motion instead of a frozen window, and
        // (3) bail out if another load was kicked off while we were awaiting.
        public static async System.Threading.Tasks.Task ChunkedRenderAsync(
            StackPanel container,
            int count,
            Action<int> addRowAt,          // builds one row at index i and appends it
            Window owner,                  // parent window for the modal loader
            Func<bool> isStale,            // true = a newer load began; abort
            int threshold = 300,           // below this, skip the loader (instant enough)
            int chunk = 150)               // rows per chunk
        {
            LoadingDialog loading = null;
            // A null owner means the loader is never shown, whatever the count.
            if (count > threshold && owner != null)
            {
                loading = new LoadingDialog("جارٍ التحميل", "تجهيز " + Ar.Num(count) + " سجل…", true);
                loading.Show(owner);
            }
            try
            {
                for (int i = 0; i < count; i++)
                {
                    addRowAt(i);
                    // Progress, yielding and the stale check happen only at chunk boundaries; a
                    // chunk of 0 throws DivideByZeroException, and a count below chunk never
                    // yields.
                    if ((i + 1) % chunk == 0)
                    {
                        loading?.SetProgress(i + 1, count);
                        // yield so the renderer can paint this chunk + the progress tick
                        await System.Threading.Tasks.Task.Delay(1);
                        // Returning here still runs finally, so the loader closes; rows already
                        // added stay in the container.
                        if (isStale()) return;        // user hit refresh / another load started
                    }
                }
            }
            finally
            {
                // Closing in finally also covers an exception thrown by addRowAt.
                loading?.Close();
            }
        }
    }
}
