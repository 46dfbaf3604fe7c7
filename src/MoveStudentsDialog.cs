/*
 * Shows a borderless modal that asks which section a given number of students should move to, with
 * their class shown read-only. The constructor builds the layout and then starts LoadAsync without
 * awaiting it, so the combo box fills from ApiClient after construction. Move closes the dialog
 * with true, while Cancel and Escape close it with false. The caller reads VSectionId afterwards.
 * While the dialog is open, a scrim is attached to the owner window and disposed when the dialog
 * closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// نافذة «نقل الطلاب إلى فصل آخر». الصف يُعرض فقط (للقراءة)؛ نختار الفصل.
/// تُعاد الخانة المختارة في <see cref="VSectionId"/> عند الحفظ.
/// </summary>
public class MoveStudentsDialog : FormDialog
{
    private readonly ComboBox _cmbSection;
    private IDisposable? _scrim;

    /// <summary>
    /// Resolves a brush from the application resources by key. It falls back to gray when there is
    /// no current application or the resource is not a brush.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Null when nothing is selected or when the first "none" item, whose Tag is a null int, is
    /// chosen. Otherwise it is the Id of the chosen section.
    /// </summary>
    public int? VSectionId =>
        ((_cmbSection.SelectedItem as ComboBoxItem)?.Tag as int?);

    public MoveStudentsDialog(int count, string classDisplay)
    {
        _cmbSection = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44,
            CornerRadius = new CornerRadius(10), Background = Tok("InputBg"),
            BorderBrush = Tok("InputBorder"), FontSize = 13.5,
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        Title = "نقل الطلاب";
        Width = 440; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var stack = new StackPanel { Margin = new Thickness(22, 20), Spacing = 14 };
        stack.Children.Add(new TextBlock { Text = "نقل الطلاب إلى فصل آخر", FontSize = 19, FontWeight = FontWeight.ExtraBold,
            Foreground = Tok("TextPrimary") });
        // A count of exactly 1 gets the singular noun, and every other count, including 0, gets
        // the other form.
        stack.Children.Add(new TextBlock
        {
            Text = $"سيتم نقل {Ar.Num(count)} {(count == 1 ? "طالب" : "طالباً")} إلى فصل آخر داخل نفس الصف. لا يتغيّر سوى الفصل.",
            FontSize = 13.5, Foreground = Tok("TextMuted"), TextWrapping = TextWrapping.Wrap
        });

        // Disabled so the class can be seen but not edited, because only the section changes.
        var cl = new TextBox { Text = classDisplay, IsEnabled = false, Height = 44,
            CornerRadius = new CornerRadius(10), Background = Tok("InputBg"),
            BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
        stack.Children.Add(Field("الصف (لا يتغيّر)", cl));
        stack.Children.Add(Field("الفصل", _cmbSection));

        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left };
        var bSave = new Button { Classes = { "primary" }, Content = "↔  نقل", Height = 44, Padding = new Thickness(18, 0) };
        bSave.Click += (_, _) => Close(true);
        var bCancel = new Button { Classes = { "secondary" }, Content = "إلغاء", Height = 44, Padding = new Thickness(18, 0) };
        bCancel.Click += (_, _) => Close(false);
        btns.Children.Add(bSave); btns.Children.Add(bCancel);
        stack.Children.Add(btns);

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(false); };

        var host = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"), Child = stack
        };
        Content = host;

        // A scrim is attached only when Owner is a Window. It is kept in a field so Closed can
        // dispose it, and clearing the field afterwards prevents a second dispose.
        Opened += (_, _) => { if (Owner is Window o) _scrim = Modal.AttachScrim(o); };
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };

        // The task is discarded, so the constructor does not observe exceptions from login or
        // loading.
        _ = LoadAsync();
    }

    private static Control Field(string label, Control input)
    {
        var sp = new StackPanel { Spacing = 5 };
        sp.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
        sp.Children.Add(input);
        return sp;
    }

    private async Task LoadAsync()
    {
        await ApiClient.Instance.EnsureLoginAsync();
        var secs = await ApiClient.Instance.GetSectionsAsync(null);
        _cmbSection.Items.Clear();
        // The "none" entry always comes first, even when the API returns no sections.
        _cmbSection.Items.Add(new ComboBoxItem { Content = "— بدون —", Tag = (int?)null });
        foreach (var x in secs.OrderBy(s => SecRank(s.Name)))
            _cmbSection.Items.Add(new ComboBoxItem { Content = x.Name, Tag = (int?)x.Id });
        // Preselects the first real section when one exists. For example, 3 sections give 4 items,
        // so index 1 is chosen. With no sections, only "none" is selectable.
        _cmbSection.SelectedIndex = _cmbSection.Items.Count > 1 ? 1 : 0;
    }

    // فرز عددي لأسماء الفصول؛ ما لا يُستخرج منه رقم يأتي في الآخر.
    private static int SecRank(string name)
    {
        // A name whose Ar.Digits result does not parse as an int ranks 9999 and sorts last. Names
        // ranked by number put 2 before 10.
        if (!int.TryParse(Ar.Digits(name), out int n)) return 9999;
        return n;
    }
}
