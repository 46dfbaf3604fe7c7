using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

/// <summary>
/// Modal crop tool: shows the picked image with a draggable, resizable square, then
/// closes with the cropped 256×256 PNG (base64) — or null when cancelled. Gives admins
/// precise control over which part of an uploaded image becomes their avatar/logo.
/// </summary>
public class CropImageDialog : Window
{
    /// <summary>
    /// _imgX, _imgY, _imgW, _imgH and the crop box position are all in these canvas units; only
    /// CropToBase64 converts to source pixels.
    /// </summary>
    private const double View = 360;        // preview canvas edge (dip)
    private const int Output = 256;         // saved image edge (px)
    private const double MinSize = 48;      // crop box minimum edge (dip)

    /// <summary>
    /// Decoded once here; an unreadable byte array makes the Bitmap constructor throw before the
    /// window is built.
    /// </summary>
    private readonly Bitmap _src;
    private readonly Canvas _canvas;
    private readonly Border _crop;

    // Unscaled image placement inside the canvas + dragging state.
    private double _imgX, _imgY, _imgW, _imgH;
    /// <summary>
    /// Only "move" and "resize" start a drag; anything else means idle. The crop body's
    /// PointerPressed does not start a move while a resize is active.
    /// </summary>
    private string _mode = "";              // "" | "move" | "resize"
    private Point _last;

    private static IBrush Tok(string k) =>
        (Application.Current?.FindResource(k) as IBrush) ?? Brushes.Gray;

    /// <summary>
    /// The result is a base64 PNG string, or null on cancel or Escape.
    /// </summary>
    public CropImageDialog(byte[] imageBytes)
    {
        using (var stream = new MemoryStream(imageBytes))
            _src = new Bitmap(stream);

        Title = "قص الصورة";
        Width = 404;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        // Uniform scale so the whole image fits the square preview.
        double scale = Math.Min(View / _src.PixelSize.Width, View / _src.PixelSize.Height);
        _imgW = _src.PixelSize.Width * scale;
        _imgH = _src.PixelSize.Height * scale;
        _imgX = (View - _imgW) / 2;
        _imgY = (View - _imgH) / 2;

        // Force LTR inside the preview: RTL scaling/offsetting inverted these
        // pixel-exact X positions and the crop square landed outside the canvas,
        // making it unreachable by mouse. Explicit LTR scope keeps the rest of
        // the dialog RTL without disturbing this geometry.
        _canvas = new Canvas { Width = View, Height = View, Background = Brush.Parse("#2b2f36"),
            FlowDirection = FlowDirection.LeftToRight };
        var image = new Image { Source = _src, Width = _imgW, Height = _imgH };
        Canvas.SetLeft(image, _imgX);
        Canvas.SetTop(image, _imgY);
        _canvas.Children.Add(image);

        // Initial square: 85% of the shorter image side, centered on the image.
        double s = Math.Min(_imgW, _imgH) * 0.85;
        _crop = new Border
        {
            Width = s, Height = s,
            BorderBrush = Tok("BrandPrimary"), BorderThickness = new Thickness(2),
            Background = new SolidColorBrush(Color.Parse("#330F766E"), 1)
        };
        Canvas.SetLeft(_crop, _imgX + (_imgW - s) / 2);
        Canvas.SetTop(_crop, _imgY + (_imgH - s) / 2);

        var handle = new Border
        {
            Width = 16, Height = 16, Background = Brushes.White,
            BorderBrush = Tok("BrandPrimary"), BorderThickness = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = new Cursor(StandardCursorType.BottomRightCorner)
        };
        // Handled stops the event from bubbling to _crop, so a press on the handle never switches
        // the mode to move.
        handle.PointerPressed += (_, e) =>
        {
            _mode = "resize"; _last = e.GetPosition(_canvas);
            // Capturing the canvas keeps PointerMoved and PointerReleased arriving on the canvas
            // after the pointer leaves the box.
            e.Pointer.Capture(_canvas); e.Handled = true;
        };
        _crop.Child = handle;

        // Moving the body drags the box; the handle child claims resize first.
        _crop.Cursor = new Cursor(StandardCursorType.SizeAll);
        _crop.PointerPressed += (_, e) =>
        {
            if (_mode != "") return;
            _mode = "move"; _last = e.GetPosition(_canvas);
            e.Pointer.Capture(_canvas);
        };
        _canvas.Children.Add(_crop);

        _canvas.PointerMoved += OnPointerMoved;
        // Any release ends both move and resize and frees the capture.
        _canvas.PointerReleased += (_, e) => { _mode = ""; e.Pointer.Capture(null); };

        // ── Layout ──
        var root = new StackPanel { Margin = new Thickness(20, 18), Spacing = 12 };
        root.Children.Add(new TextBlock
        {
            Text = "قص الصورة", FontSize = 19, FontWeight = FontWeight.ExtraBold,
            Foreground = Tok("TextPrimary")
        });
        root.Children.Add(new TextBlock
        {
            Text = "حرّك المربّع وغيّر حجمه من الزاوية لاختيار الجزء المطلوب.",
            FontSize = 13.5, Foreground = Tok("TextMuted")
        });
        root.Children.Add(_canvas);

        // The confirm button shows an icon followed by its label.
        var ok = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        ok.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Check, Width = 16, Height = 16, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        ok.Children.Add(new TextBlock { Text = "قص واعتماد", VerticalAlignment = VerticalAlignment.Center });
        var okBtn = new Button { Classes = { "primary" }, Height = 44, Content = ok };
        // The crop is encoded from the box position at the moment of the click.
        okBtn.Click += (_, _) => Close(CropToBase64());
        var cancelBtn = new Button { Classes = { "secondary" }, Height = 44, Content = "إلغاء" };
        cancelBtn.Click += (_, _) => Close(null);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        buttons.Children.Add(okBtn);
        buttons.Children.Add(cancelBtn);
        root.Children.Add(buttons);

        // Plain (null) = cancel, so Escape cancels rather than silently
        // keeping the image as-is.
        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape) Close(null);
        };

        Content = new Border
        {
            Background = Brushes.White,
            BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = root
        };
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves without a press do nothing, so the box follows the pointer only while a drag is in
        // progress.
        if (_mode == "") return;
        var p = e.GetPosition(_canvas);
        double left = Canvas.GetLeft(_crop), top = Canvas.GetTop(_crop);

        if (_mode == "move")
        {
            left += p.X - _last.X; top += p.Y - _last.Y;
            // Clamp keeps the whole box inside the displayed image, not only inside the canvas.
            left = Clamp(left, _imgX, _imgX + _imgW - _crop.Width);
            top = Clamp(top, _imgY, _imgY + _imgH - _crop.Height);
            Canvas.SetLeft(_crop, left); Canvas.SetTop(_crop, top);
            // _last is updated only while moving; resize works from the absolute pointer position
            // relative to the box's top-left corner.
            _last = p;
        }
        else // resize anchored at the crop's top-left corner
        {
            // The largest edge that still fits the image to the right and below the fixed top-left
            // corner.
            double maxEdge = Math.Min(_imgX + _imgW - left, _imgY + _imgH - top);
            // The larger of the two drag offsets drives the edge so the box stays square. Clamp
            // returns MinSize whenever maxEdge is below it.
            double size = Clamp(Math.Max(p.X - left, p.Y - top), MinSize, maxEdge);
            _crop.Width = _crop.Height = size;
        }
    }

    private string CropToBase64()
    {
        // A single factor applies to both axes because the preview keeps the aspect ratio.
        double scale = _src.PixelSize.Width / _imgW;
        double x = (Canvas.GetLeft(_crop) - _imgX) * scale;
        double y = (Canvas.GetTop(_crop) - _imgY) * scale;
        double size = _crop.Width * scale;
        // Trims rounding overrun so the source rectangle stays inside the bitmap.
        size = Math.Min(size, Math.Min(_src.PixelSize.Width - x, _src.PixelSize.Height - y));

        // Whatever the selected source size, the output is always Output×Output pixels, up- or
        // down-scaled as needed.
        var target = new RenderTargetBitmap(new PixelSize(Output, Output), new Vector(96, 96));
        using (var ctx = target.CreateDrawingContext())
            ctx.DrawImage(_src, new Rect(x, y, size, size), new Rect(0, 0, Output, Output));

        using var ms = new MemoryStream();
        target.Save(ms);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// When hi &lt; lo (the range is empty), lo wins. This happens, for example, when the image is
    /// smaller than MinSize.
    /// </summary>
    private static double Clamp(double v, double lo, double hi) => hi < lo ? lo : Math.Min(Math.Max(v, lo), hi);
}
