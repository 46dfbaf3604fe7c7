/*
 * Edits one catalogue violation in a modal form and returns the result through VName, VKind and
 * VDegree instead of saving it. The constructor treats a non-null name as editing and fills the
 * fields with the given values, matching the given kind against Kinds. Save checks that the name
 * is not blank, copies the three values out and closes with true. Callers should read the
 * properties only after ShowDialog returns true; otherwise they still hold their defaults.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

/// <summary>Adds or edits one violation of the catalogue: name, kind and deduction degree.</summary>
public class AddEditViolationDialog : FormDialog
{
    /// <summary>
    /// Pairs each shown label with the kind value stored for it. The array order sets the combo
    /// order, and the first entry is the fallback for an unknown kind.
    /// </summary>
    private static readonly (string Label, string Kind)[] Kinds = { ("سلوك", "behavior"), ("غياب", "absence"), ("تأخير", "late"), ("إيجابية", "positive") };

    private readonly TextBox _name;
    private readonly ComboBox _kind;
    private readonly NumericUpDown _degree;
    private readonly TextBlock _error;

    /// <summary>
    /// Output values, written only by Save just before the dialog closes with true.
    /// </summary>
    public string VName { get; private set; } = "";
    public string VKind { get; private set; } = "behavior";
    public decimal VDegree { get; private set; }

    public AddEditViolationDialog(string? name, string? kind, decimal degree)
    {
        // Editing is decided by name being non-null, so an empty string still opens in edit mode.
        var editing = name != null;
        Title = editing ? "تعديل مخالفة" : "إضافة مخالفة";
        Width = 420; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent; TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var panel = new StackPanel { Margin = new Thickness(24, 20), Spacing = 10 };
        // The header repeats the window title, so it reads as add or edit to match.
        panel.Children.Add(new TextBlock { Text = Title, FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });

        _name = new TextBox { Text = name ?? "", Watermark = "مثال: عدم التقيد بالزي المدرسي", Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5,
                              VerticalContentAlignment = VerticalAlignment.Center, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
        panel.Children.Add(Field("اسم المخالفة", _name));

        _kind = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5,
                               VerticalContentAlignment = VerticalAlignment.Center, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
        foreach (var (label, k) in Kinds) _kind.Items.Add(new ComboBoxItem { Content = label, Tag = k });
        // FindIndex returns -1 for a null or unrecognised kind, and Math.Max turns that into the
        // first entry.
        _kind.SelectedIndex = Math.Max(0, Array.FindIndex(Kinds, k => k.Kind == kind));
        panel.Children.Add(Field("النوع", _kind));

        // Ranges from 0 to 100. The "0.##" format shows up to two decimals, so fractional degrees
        // survive editing.
        _degree = new NumericUpDown { Minimum = 0, Maximum = 100, Increment = 1, Value = degree, Height = 44, CornerRadius = new CornerRadius(10),
                                      Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FormatString = "0.##" };
        panel.Children.Add(Field("درجة الحسم", _degree));

        // Hidden until Save rejects a blank name.
        _error = new TextBlock { Foreground = Tok("Danger"), FontSize = 12.5, IsVisible = false };
        panel.Children.Add(_error);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        var save = new Button { Classes = { "primary" }, Height = 44, Padding = new Thickness(16, 0) };
        save.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { new MaterialIcon { Kind = MaterialIconKind.ContentSaveOutline, Width = 16, Height = 16, Foreground = Brushes.White }, new TextBlock { Text = "حفظ", VerticalAlignment = VerticalAlignment.Center } }
        };
        save.Click += (_, _) => Save();
        var cancel = new Button { Content = "إلغاء", Classes = { "secondary" }, Height = 44, Padding = new Thickness(14, 0) };
        cancel.Click += (_, _) => Close(false);
        actions.Children.Add(save); actions.Children.Add(cancel);
        panel.Children.Add(actions);
        // Escape cancels, and Enter runs Save from anywhere in the window, including inside the
        // name box.
        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape) Close(false);
            else if (e.Key == Avalonia.Input.Key.Enter) Save();
        };

        Content = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"), Child = panel
        };
    }

    private void Save()
    {
        // Whitespace is trimmed, so a name of spaces only counts as empty. The dialog then shows
        // the error and stays open.
        var name = _name.Text?.Trim() ?? "";
        if (name.Length == 0) { _error.Text = "اسم المخالفة مطلوب."; _error.IsVisible = true; return; }
        VName = name;
        // Reads back the Tag stored with each item, falling back to "behavior" when nothing is
        // selected.
        VKind = (_kind.SelectedItem as ComboBoxItem)?.Tag as string ?? "behavior";
        // An empty number box is saved as 0.
        VDegree = _degree.Value ?? 0;
        Close(true);
    }

    /// <summary>
    /// Looks up a theme brush by key and falls back to gray when it is missing.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Puts a caption above a control.
    /// </summary>
    private static Control Field(string label, Control c)
    {
        var p = new StackPanel { Spacing = 3 };
        p.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
        p.Children.Add(c);
        return p;
    }
}
