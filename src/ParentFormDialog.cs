/*
 * Builds a modal dialog that collects extra form values and an editable body, then requests one
 * rendered PDF for all selected students and opens it. The constructor builds the whole UI in
 * code. It records each extra input in _fieldCtls and the body box in _body, and Generate later
 * reads those same controls back. Generate checks its inputs and the login, resolves the body's
 * tokens once per student, appends the "Label: value" lines, posts the batch, writes the returned
 * bytes to a temp file and launches it. A scrim is attached to the owner window while the dialog
 * is open and disposed when it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.VisualTree;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// Composer dialog for a school form the parent signs and returns. The body is an editable copy
/// of the matching entry in <see cref="Templates"/> with the {tokens} inline; extra values are
/// appended as filled-in lines. Renders to PDF server-side (POST /api/reports/parent-form),
/// saves it to the temp folder and opens it.
/// </summary>
public class ParentFormDialog : FormDialog
{
    /// <summary>One extra field the parent/notifier form needs beyond the student + today's date.
    /// A null/empty <see cref="Options"/> list renders a free-text input (Default as its initial
    /// text); non-empty renders a dropdown with its first option selected.</summary>
    public record FormField(string Label, string[]? Options = null, string? Default = null);

    /// <summary>One selected target, carrying the raw roster fields (<paramref name="NationalId"/>,
    /// <paramref name="Nationality"/>) alongside name, class and section.</summary>
    public record FormStudent(string Name, string Class, string Section, string? NationalId = null, string? Nationality = null);

    /// <summary>
    /// Picks the starting template in the constructor, and in Generate it also sets the signature
    /// flag and the temp file name.
    /// </summary>
    private readonly string _kind;
    private readonly string _title;
    private readonly FormField[] _fields;
    private readonly IReadOnlyList<FormStudent> _students;
    /// <summary>
    /// Pairs each field label with its input control, in _fields order. Generate switches on the
    /// control type, so only TextBox and ComboBox entries ever produce a value.
    /// </summary>
    private readonly List<(string Label, Control Ctl)> _fieldCtls = new();
    /// <summary>
    /// Assigned in the constructor before any button or key handler can run, which is why it is
    /// declared with null!.
    /// </summary>
    private TextBox _body = null!;
    /// <summary>
    /// Holds the handle from Modal.AttachScrim between Opened and Closed. It stays null when the
    /// owner is not a Window.
    /// </summary>
    private IDisposable? _scrim;

    /// <summary>kind is one of the <see cref="Templates"/> keys; the body is pre-filled from it.
    /// Kind "letter" starts with an empty body for a fully custom one-off letter.</summary>
    public ParentFormDialog(string kind, string title, FormField[]? fields, IReadOnlyList<FormStudent> students)
    {
        // A null fields array becomes an empty one, so the layout loop and Generate need no null
        // checks.
        _kind = kind; _title = title; _fields = fields ?? Array.Empty<FormField>(); _students = students;
        // The width is fixed and only the height follows the content, so each added row of field
        // cards makes the window taller.
        Title = title; Width = 540; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Same modal chrome as every other dialog: transparent frameless window.
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        // The single vertical stack that holds every section below. It is later placed in a
        // ScrollViewer inside the shadowed card.
        var col = new StackPanel { Margin = new Thickness(20, 16), Spacing = 10 };
        col.Children.Add(new TextBlock { Text = title, FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        col.Children.Add(new TextBlock { Text = $"سيتم إنشاء النموذج لـ {Ar.Num(_students.Count)} مستلماً محدّداً.", FontSize = 13.5, Foreground = Tok("TextMuted") });

        // Extra fields the form needs — inputs in a card, two per row; options → dropdown.
        if (_fields.Length > 0)
        {
            var fp = new StackPanel { Spacing = 8 };
            fp.Children.Add(new TextBlock { Text = "البيانات المطلوبة", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = Tok("TextSecondary") });
            var fieldCards = new List<Control>();
            foreach (var f in _fields)
            {
                Control ctl;
                // The property pattern matches only a non-null array with at least one element.
                // Null or empty Options fall through to a text box.
                if (f.Options is { Length: > 0 })
                {
                    var o = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
                    foreach (var opt in f.Options) o.Items.Add(new ComboBoxItem { Content = opt });
                    // Preselecting the first option means Generate reads a value even if the user
                    // never opens the dropdown.
                    o.SelectedIndex = 0;
                    ctl = o;
                }
                else
                {
                    var t = new TextBox { Text = f.Default ?? "", Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
                    ctl = t;
                }
                // The same control instance goes into _fieldCtls and into its labelled card, so
                // Generate reads exactly what the user edited.
                _fieldCtls.Add((f.Label, ctl));
                fieldCards.Add(Field(f.Label, ctl));
            }
            // Places the cards two per row in a star/12/star grid. With three fields, for example,
            // the rows hold cards (0,1) and then (2), and the second row leaves column 2 empty.
            for (var fi = 0; fi < fieldCards.Count; fi += 2)
            {
                var fieldRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
                Grid.SetColumn(fieldCards[fi], 0); fieldRow.Children.Add(fieldCards[fi]);
                if (fi + 1 < fieldCards.Count) { Grid.SetColumn(fieldCards[fi + 1], 2); fieldRow.Children.Add(fieldCards[fi + 1]); }
                fp.Children.Add(fieldRow);
            }
            col.Children.Add(new Border { Background = Tok("SubBg"), BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10), Child = fp });
        }

        col.Children.Add(new TextBlock { Text = "نص النموذج", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
        var tokensRow = new WrapPanel();
        foreach (var pair in MessageTokens.All)
        {
            // Copies the token into a variable local to each pass of the loop, so each button's
            // click lambda inserts its own token.
            var tok = pair.Token;
            var b = new Button { Content = pair.Label, FontSize = 11, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 3), CornerRadius = new CornerRadius(7), Foreground = Tok("BrandPrimary"), Background = Tok("BrandTint"), BorderBrush = Tok("BrandTintBorderStrong"), BorderThickness = new Thickness(1) };
            b.Click += (_, _) => InsertToken(tok);
            tokensRow.Children.Add(b);
        }
        col.Children.Add(tokensRow);
        _body = new TextBox { MinHeight = 130, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Top,
            Text = Templates.TryGetValue(_kind, out var tpl) ? tpl : "" };
        col.Children.Add(_body);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        var genBtn = new Button { Content = "⤓  توليد PDF", Height = 44, Padding = new Thickness(16, 0) };
        genBtn.Classes.Add("primary");
        // Generate does its own validation and error dialogs, so the click handler only awaits it.
        genBtn.Click += async (_, _) => await Generate();
        var cancelBtn = new Button { Content = "خروج", Height = 44, Padding = new Thickness(14, 0) };
        cancelBtn.Classes.Add("secondary");
        cancelBtn.Click += (_, _) => Close();
        row.Children.Add(genBtn); row.Children.Add(cancelBtn);
        col.Children.Add(row);
        // Escape closes the dialog the same way the exit button does, with no confirmation.
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };

        // Card with shadow around the scrollable content.
        var card = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
        };
        card.Child = new ScrollViewer { Content = col };
        Content = card;
        // The scrim is attached only once the window is open and only when Owner is a Window.
        Opened += (_, _) => { if (Owner is Window ownerWin) _scrim = Modal.AttachScrim(ownerWin); };
        // Disposes the scrim and clears the field, so the owner window does not keep the overlay
        // after this dialog closes.
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
    }

    /// <summary>
    /// Inserts the token at the caret and clamps the position into [0, length], so a caret past the
    /// end appends the token. The caret then moves just past the token. For example, text "abc"
    /// with the caret at 1 and token "{Class}" gives "a{Class}bc" with the caret at 8.
    /// </summary>
    private void InsertToken(string token)
    {
        var t = _body.CaretIndex; var s = _body.Text ?? "";
        _body.Text = s.Insert(Math.Clamp(t, 0, s.Length), token);
        _body.CaretIndex = t + token.Length;
    }

    /// <summary>
    /// kind → the prefilled form body. "letter" starts empty.
    /// </summary>
    private static readonly Dictionary<string, string> Templates = new()
    {
        ["absence"] = "نشعركم بأن ابنكم {FullName} (الصف {Class} / {Section}) قد تغيّب عن المدرسة بتاريخ {date} الموافق يوم {dayname}، وقد تم اتخاذ إجراءات الحسم الموضحة كما ورد في قواعد تنظيم السلوك والمواظبة. لذا يرجى منكم المتابعة والتعاون مع المدرسة بما يسهم في انضباط السلوك.",
        ["late"] = "نشعركم بعدد مرات تأخّر ابنكم {FullName} (الصف {Class} / {Section}) عن الحضور للمدرسة خلال الفصل الدراسي، وقد تم اتخاذ إجراءات الحسم الموضحة كما ورد في قواعد تنظيم السلوك والمواظبة. لذا يرجى منكم المتابعة والتعاون مع المدرسة بما يسهم في انضباط السلوك.",
        ["behavior"] = "نشعركم بأنه صدرت من ابنكم {FullName} (الصف {Class} / {Section}) مخالفة سلوكية، وقد تم اتخاذ الإجراء النظامي حيالها وفق قواعد السلوك والمواظبة. لذا يرجى منكم المتابعة والتعاون مع المدرسة بما يسهم في انضباط السلوك.",
        ["calling"] = "المكرم ولي أمر الطالب الموضح بياناته أعلاه، نرجو التكرّم بزيارة المدرسة لمراجعة الموجّه الطلابي / إدارة المدرسة، وذلك بسبب: {الموعد}. شاكرين لكم حسن تواصلكم.",
        ["ask"] = "نظراً لغياب ابنكم {FullName} (الصف {Class} / {Section}) بتاريخ {date}، نأمل إفادتنا بأسباب الغياب وتقديم ما يثبت ذلك خلال أسبوع من تاريخه، علماً بأنه يحتسب الحسم في حال عدم قبول العذر وفق قواعد السلوك والمواظبة.",
        ["pledge"] = "أنا ولي أمر الطالب {FullName} بالصف ({Class} / {Section})، أُبلغت بمخالفة ابني المتمثلة في: {تفاصيل المخالفة}، وأتعهّد بمتابعته والالتزام بأنظمة المدرسة وتعليماتها، وفي حال تكرار المخالفة أتحمّل ما يترتب على ذلك نظاماً. وعلى ذلك جرى التوقيع.",
        ["deduction"] = "نشعركم بأن ابنكم {FullName} (الصف {Class} / {Section}) ارتكب مخالفة سلوكية، وبناءً على قرار لجنة التوجيه والإرشاد بالمدرسة فقد صدر بحقه الإجراء المنصوص عليه في قواعد السلوك والمواظبة وهو حسم ({عدد الدرجات/الساعات}) من درجات السلوك في الفصل. وسوف يُعطى الطالب فرصة لاسترجاع بعض الدرجات المفقودة وفق ما تقرّره اللجنة.",
        ["referral-instructor"] = "المكرم الموجّه الطلابي، نحيل إليكم الطالب {FullName} (الصف {Class} / {Section}) لارتكابه مخالفة سلوكية، وهي: {السبب}. يُرجى متابعة الطالب ودراسة حالته، ووضع الحلول التربوية والعلاجية المناسبة. والسلام عليكم ورحمة الله وبركاته.",
        ["referral-committee"] = "المكرمون أعضاء لجنة التوجيه والإرشاد، نحيل إليكم الطالب {FullName} (الصف {Class} / {Section}) نظراً للمخالفة السلوكية، وهي: {السبب}، للنظر في حالته واتخاذ ما يلزم وفق قواعد السلوك والمواظبة.",
        ["committee-decision"] = "نشعركم بأن ابنكم {FullName} (الصف {Class} / {Section}) ارتكب مخالفة سلوكية، وقد قرّرت لجنة التوجيه الطلابي الإجراءات التالية حياله وفق ما ورد في قواعد السلوك والمواظبة: {القرار}. لذا يرجى منكم المتابعة والتعاون مع المدرسة بما يسهم في انضباط السلوك.",
        ["statement"] = "تشهد إدارة مدرسة {SchoolName} بأن الطالب {FullName} (الصف {Class} / {Section}) هو أحد الطلاب المنتظمين في المدرسة، وقد أُعطيت له هذه الإفادة بناءً على طلبه دون أدنى مسؤولية على المدرسة. {نص الإفادة}",
        ["transfer-wakeel"] = "المكرم وكيل شؤون الطلاب، نحيل إليكم الطالب {FullName} (الصف {Class} / {Section}) لاتخاذ ما يلزم حياله، وبيان سبب التحويل: {السبب}.",
        ["student-id"] = "تشهد إدارة مدرسة {SchoolName} بأن الطالب {FullName} الجنسية {الجنسية} هو أحد الطلاب المنتظمين بالصف ({Class} / {Section}) للعام الدراسي {العام الدراسي}، وقد أُعطي هذا التعريف بناءً على طلبه لتقديمه إلى: {الغرض}.",
        ["health"] = "نحيل إليكم الطالب {FullName} (الصف {Class} / {Section}) الموضحة بياناته أعلاه، نأمل منكم إجراء الكشف الطبي عليه وموافاتنا بنتيجة الكشف. وبيانات التحويل:",
        ["letter"] = "",
    };

    /// <summary>
    /// Stops with a notice when no students are selected or the body is blank. It returns with no
    /// message of its own when EnsureLoginAsync reports failure. The dialog closes only after the
    /// PDF has been written.
    /// </summary>
    private async Task Generate()
    {
        if (_students.Count == 0) { await Info("تنبيه", "لا يوجد طلاب محدّدون."); return; }
        if (string.IsNullOrWhiteSpace(_body.Text)) { await Info("تنبيه", "يرجى كتابة نص النموذج."); return; }
        // Re-auth if the stored JWT expired — otherwise the whole selected batch fails ("(Expired) jwt").
        if (!await ApiClient.Instance.EnsureLoginAsync()) return;
        // Computed once, so every student in the batch and the payload's date field share the same
        // Hijri date and day name.
        var hijri = Ui.HijriDate(DateTime.Today);
        var day = Ui.DayName(DateTime.Today);
        // Extra-field values are appended as normal filled-in lines at the end of every body
        // — no placeholder substitution, so any newlines inside survive.
        var lines = new List<string>();
        // Builds one "Label: value" line per field. Text is trimmed, and blank values are dropped,
        // so an empty text box adds nothing.
        foreach (var (label, ctl) in _fieldCtls)
        {
            string? v = ctl switch
            {
                TextBox t => t.Text?.Trim(),
                ComboBox c => (c.SelectedItem as ComboBoxItem)?.Content?.ToString(),
                _ => null,
            };
            if (!string.IsNullOrWhiteSpace(v)) lines.Add($"{label}: {v}");
        }
        // The block is joined after a blank line. For example, Reason="late bus" and Note="" give
        // "\n\nReason: late bus", and with no non-blank values the block is an empty string.
        var fieldsBlock = lines.Count > 0 ? "\n\n" + string.Join("\n", lines) : "";
        // Produces one item per student. Each body is the shared text run through
        // MessageTokens.Resolve with that student's values, and fieldsBlock is appended after
        // resolving, so field values are never token-substituted. A missing nationality maps the
        // {الجنسية} token to its own text instead of to an empty string.
        var items = _students.Select(s => new
        {
            FullName = s.Name, Class = s.Class ?? "", Section = s.Section ?? "", body = MessageTokens.Resolve(_body.Text, new Dictionary<string, string>
            {
                ["{FullName}"] = s.Name, ["{First}"] = Ui.FirstName(s.Name), ["{Class}"] = s.Class ?? "", ["{Section}"] = s.Section ?? "",
                ["{SchoolName}"] = ApiClient.Instance.SchoolName, ["{date}"] = hijri, ["{dayname}"] = day,
                ["{الجنسية}"] = s.Nationality ?? "{الجنسية}",
            }) + fieldsBlock,
        }).ToList();
        // Signature is requested for every kind except "letter".
        var payload = new { title = _title, date = hijri, signature = _kind != "letter", items };
        // A null result from the post is treated as failure. The return keeps the dialog open so
        // the user can try again.
        var bytes = await ApiClient.Instance.PostReportAsync("api/reports/parent-form", payload);
        if (bytes is null) { await Info("تعذّر", "تعذّر إنشاء النموذج. تأكد من الاتصال بالخادم."); return; }
        // The file name depends only on the kind, so generating the same kind again overwrites the
        // earlier file. An IOException, for example from the file still being open, shows a notice
        // and leaves the dialog open.
        var path = Path.Combine(Path.GetTempPath(), "parent-form-" + _kind + ".pdf");
        try { await File.WriteAllBytesAsync(path, bytes); }
        catch (IOException) { await Info("تعذّر", "تعذّر حفظ النموذج. أغلق الملف المفتوح ثم أعد المحاولة."); return; }
        // Opens the PDF through the platform launcher. If launching throws, the fallback message
        // shows the saved path instead, and the dialog still closes afterward.
        try { var top = TopLevel.GetTopLevel(this); if (top is not null) await top.Launcher.LaunchUriAsync(new Uri(path)); }
        catch { await Info("تم الحفظ", "تم حفظ النموذج في:\n" + path); }
        Close();
    }

    /// <summary>
    /// Shows a ConfirmDialog modally over this dialog's top-level Window and returns its task. It
    /// returns a completed task, showing nothing, when no Window is found.
    /// </summary>
    private Task Info(string t, string m)
    { var w = TopLevel.GetTopLevel(this) as Window; return w is null ? Task.CompletedTask : new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(w); }

    /// <summary>
    /// Wraps a control in a vertical stack with its label above it. It is used for every
    /// extra-field card.
    /// </summary>
    private static Control Field(string label, Control c)
    {
        var p = new StackPanel { Spacing = 4 };
        p.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
        p.Children.Add(c);
        return p;
    }

    /// <summary>Color token by key, null-safe, fresh from the CURRENT theme. Transparent dialogs
    /// outlive a theme swap, so this never captures a snapshot.</summary>
    private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;
}
