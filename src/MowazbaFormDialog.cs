/*
 * Builds a modal form for one document kind, looked up in the static `Catalog`, and sends the
 * entered values plus the selected students to the server, which returns a PDF. The constructor
 * lays out one input per catalog field and records each control with its field in `_ctls`. Fields
 * keyed "degree", "violation" or "decision" are filled later from a behaviour catalog loaded
 * asynchronously. `Generate` reads the controls back into a key/value map, posts it, writes the
 * returned bytes to a temp file and opens it. A dimming scrim is laid over the owner window while
 * the dialog is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace MidaLix.Views;

/// <summary>
/// Uniform data-entry form for the mowazba documents with fixed wording.
/// Collects only the variable data for the selected recipients; the server
/// generates the PDF document.
/// </summary>
public class MowazbaFormDialog : FormDialog
{
    /// <summary>
    /// Handle for the scrim attached to the owner window on `Opened`; disposed and cleared on
    /// `Closed`.
    /// </summary>
    private IDisposable? _scrim;
    private readonly string _kind;
    private readonly string _title;
    private readonly MField[] _fields;
    private readonly IReadOnlyList<ParentFormDialog.FormStudent> _students;
    /// <summary>
    /// Ordered (field, control) pairs that `Generate` reads back into the data map. The degree
    /// radio buttons and the reason checkboxes are not listed here; they are collected separately.
    /// </summary>
    private readonly List<(MField f, Control c)> _ctls = new();
    private readonly string _hijri;
    private readonly string _yearStr;

    // Catalog (loaded once): the selectable degree drives the violation /
    // procedure lists for the student system (the law's extracted catalog).
    private List<MidaLix.Services.BehaviorArticleDto> _catalog = new();
    /// <summary>
    /// Either "primary" or "intermediate_secondary"; `StageArticles` compares it with each
    /// article's `Stage`. `LoadCatalog` may replace it after reading the stage list.
    /// </summary>
    private string _catalogStage = "primary";   // primary | intermediate_secondary
    private WrapPanel? _degreePanel;
    private ComboBox? _violationCombo;
    private ComboBox? _decisionCombo;
    /// <summary>
    /// Every checkbox built for a "reasons" field; `Generate` joins the labels of the checked ones.
    /// </summary>
    private readonly List<CheckBox> _reasonChecks = new();
    /// <summary>
    /// Degree of the checked radio button, or null while none is checked or after the chips are
    /// rebuilt.
    /// </summary>
    private int? _selectedDegree;
    private bool _suppress;

    /// <summary>
    /// Options for the "reasons" field of the "transfer-wakeel" kind, shown as checkboxes.
    /// </summary>
    private static readonly string[] WakeelReasons =
        { "عدم أداء الواجب", "مشاغبة", "تأخّر عن الحصة", "ضعف دراسي", "أخرى" };

    private static readonly string[] Ordinals =
        { "الأولى", "الثانية", "الثالثة", "الرابعة", "الخامسة", "السادسة" };
    /// <summary>
    /// Turns a degree number into an ordinal word for the document. For example, 2 gives
    /// `Ordinals[1]`, while 7 or 0 fall outside 1..6 and come back as plain digits ("7", "0").
    /// </summary>
    private static string Ordinal(int d) => d >= 1 && d <= Ordinals.Length
        ? Ordinals[d - 1] : d.ToString();

    /// <summary>
    /// kind → (documentTitle, fields). The fixed-text forms drawn by the server.
    /// </summary>
    public static readonly Dictionary<string, (string Title, MField[] Fields)> Catalog = new()
    {
        // 01 الإفادة
        ["statement"] = ("إفادة", new[] {
            new MField("statement", "نص الإفادة", null, true),
        }),
        // 03 إشعار حسم
        ["deduction"] = ("إشعار حسم", new[] {
            new MField("degree", "الدرجة"),
            new MField("violation", "المخالفة (وهي)"),
            new MField("decisionNo", "رقم قرار اللجنة"),
            new MField("decisionDate", "تاريخ القرار", null, false, "@date"),
            new MField("deduction", "عدد درجات الحسم"),
            new MField("term", "الفصل الدراسي"),
            new MField("year", "العام الدراسي", null, false, "@year"),
            new MField("recovery", "فرصة الاسترجاع", null, true),
            new MField("notes", "ملاحظات", null, true),
        }),
        // 05 Referral to the school instructor
        ["referral-instructor"] = ("إحالة للموجّه الطلابي", new[] {
            new MField("degree", "الدرجة"),
            new MField("violation", "المخالفة (وهي)"),
            new MField("deputy", "اسم وكيل شؤون الطلاب"),
            new MField("notes", "ملاحظات", null, true),
        }),
        // 06 Referral to the guidance committee
        ["referral-committee"] = ("إحالة للجنة التوجيه", new[] {
            new MField("degree", "الدرجة"),
            new MField("violation", "المخالفة (وهي)"),
            new MField("notes", "ملاحظات", null, true),
        }),
        // 06-b Guidance committee decision
        ["committee-decision"] = ("قرار لجنة التوجيه", new[] {
            new MField("degree", "الدرجة"),
            new MField("violation", "المخالفة (وهي)"),
            new MField("decision", "الإجراء (من اللائحة)"),
            new MField("notes", "ملاحظات", null, true),
        }),
        // 10 Guardian call
        ["calling"] = ("استدعاء ولي أمر", new[] {
            new MField("nationality", "الجنسية"),
            new MField("section", "القسم"),
            new MField("visitDay", "يوم الزيارة"),
            new MField("visitDate", "الموافق", null, false, "@date"),
            new MField("reason", "سبب الاستدعاء"),
        }),
        // 11 Guardian pledge
        ["pledge"] = ("تعهّد ولي أمر", new[] {
            new MField("degree", "درجة المخالفة"),
            new MField("violation", "المخالفة (وهي)"),
            new MField("violationDay", "يوم المخالفة"),
            new MField("violationDate", "الموافق (التاريخ)", null, false, "@date"),
        }),
        // 12 Student identification certificate
        ["student-definition"] = ("شهادة تعريف طالب", new[] {
            new MField("year", "العام الدراسي", null, false, "@year"),
            new MField("nationality", "الجنسية"),
            new MField("section", "القسم"),
            new MField("province", "المنطقة / المحافظة"),
            new MField("to", "الجهة الموجّه إليها"),
        }),
        // 13 Teacher-absence inquiry
        ["teacher-absence"] = ("مساءلة غياب معلم", new[] {
            new MField("docNo", "الرقم"),
            new MField("attachments", "المشفوعات"),
            new MField("specialty", "التخصص"),
            new MField("rank", "المستوى / المرتبة"),
            new MField("jobNo", "رقم الوظيفة"),
            new MField("currentJob", "العمل الحالي"),
            new MField("absDays", "عدد أيام الغياب"),
            new MField("fromDay", "إنه في يوم"),
            new MField("fromDate", "الموافق", null, false, "@date"),
            new MField("toDay", "تغيّب إلى يوم"),
            new MField("toDate", "الموافق"),
            new MField("supervisor", "اسم الرئيس المباشر"),
        }),
        // 15 Formal transfer to the student-affairs deputy
        ["transfer-wakeel"] = ("تحويل لوكيل الشؤون", new[] {
            new MField("year", "العام الدراسي", null, false, "@year"),
            new MField("subject", "المادة"),
            new MField("period", "الحصة الدراسية"),
            new MField("teacher", "اسم المعلم"),
            new MField("reasons", "سبب التحويل", WakeelReasons),
            new MField("otherReason", "أخرى تذكر"),
            new MField("problem", "إيضاح المشكلة (التفاصيل)", null, true),
            new MField("doneByDeputy", "ما تم حيال الطالب (وكيل شؤون الطلاب)", null, true),
            new MField("doneByInstructor", "ما تم حيال الطالب (الموجّه الطلابي)", null, true),
            new MField("deputy", "وكيل المدرسة"),
            new MField("instructor", "الموجّه الطلابي"),
        }),
    };

    /// <summary>The kinds this dialog drives (the rest use their own legacy form).</summary>
    public static bool Handles(string kind) => Catalog.ContainsKey(kind);

    /// <summary>
    /// Looks up a brush by resource key in the running application and falls back to gray when the
    /// key is missing or not a brush. It assumes `Application.Current` is set.
    /// </summary>
    private static Avalonia.Media.IBrush Tok(string k) =>
        Avalonia.Application.Current!.FindResource(k) as Avalonia.Media.IBrush ?? Avalonia.Media.Brushes.Gray;

    public record MField(string Key, string Label, string[]? Options = null,
        bool Multiline = false, string? Default = null);

    public MowazbaFormDialog(string kind, IReadOnlyList<ParentFormDialog.FormStudent> students)
    {
        // An unknown kind falls back to a generic title and no fields, so the dialog shows only
        // the header, the recipient count and the buttons.
        _kind = kind;
        _students = students;
        (_title, _fields) = Catalog.TryGetValue(kind, out var cfg) ? cfg : ("نموذج", Array.Empty<MField>());
        _hijri = Ui.HijriDate(DateTime.Today);
        var hy = HijriYear(DateTime.Today);
        _yearStr = $"{hy}-{hy - 1}";

        Title = _title;
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        // Transparent, undecorated window; the visible card is the rounded, shadowed `Border` set
        // as `Content` below, inset by a 16-pixel margin so the shadow has room.
        TransparencyLevelHint = new[] { Avalonia.Controls.WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var page = new StackPanel { Margin = new Thickness(20, 16), Spacing = 10 };
        page.Children.Add(new TextBlock
        {
            Text = _title, FontSize = 19, FontWeight = FontWeight.ExtraBold,
            Foreground = Tok("TextPrimary"),
        });
        page.Children.Add(new TextBlock
        {
            Text = $"سيتم إنشاء النموذج لـ {Ar.Num(_students.Count)} مستلماً محدّداً.",
            FontSize = 13.5, Foreground = Tok("TextMuted"),
        });

        if (_fields.Length > 0)
        {
            var fp = new StackPanel { Spacing = 8 };
            fp.Children.Add(new TextBlock
            {
                Text = "البيانات المطلوبة", FontSize = 13, FontWeight = FontWeight.Bold,
                Foreground = Tok("TextSecondary"),
            });
            // Holds up to two single-line fields waiting to share one grid row.
            var pending = new List<Control>();

            // Emits the pending fields as one row: the first goes in column 0, the second in
            // column 2, and the 12-pixel column 1 is the gap. A lone field takes only the first
            // half, leaving the second empty. Every full-width field calls this first so that
            // display order matches catalog order.
            void FlushPair()
            {
                if (pending.Count == 0) return;
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
                Grid.SetColumn(pending[0], 0);
                row.Children.Add(pending[0]);
                if (pending.Count > 1)
                {
                    Grid.SetColumn(pending[1], 2);
                    row.Children.Add(pending[1]);
                }
                fp.Children.Add(row);
                pending.Clear();
            }

            // Layout traced for "deduction": degree and violation get full-width rows; decisionNo
            // pairs with decisionDate; deduction pairs with term. Year is then left alone because
            // recovery is multiline and flushes it. Recovery and notes follow at full width.
            foreach (var f in _fields)
            {
                // Dynamic driven fields: the degree picker drives the violation
                // and procedure (decision) lists for the student system.
                if (f.Key == "degree")
                {
                    // The degree panel stays empty here; radio buttons are added once
                    // `LoadCatalog` finishes.
                    FlushPair();
                    _degreePanel = new WrapPanel { Orientation = Orientation.Horizontal };
                    fp.Children.Add(Field(f.Label, _degreePanel));
                    continue;
                }
                if (f.Key == "violation")
                {
                    FlushPair();
                    _violationCombo = new ComboBox
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44,
                        CornerRadius = new CornerRadius(10),
                        Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"),
                        FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
                    };
                    // The violation combo starts with no items and is filled by
                    // `RefreshViolations` once a degree is checked.
                    _ctls.Add((f, _violationCombo));
                    fp.Children.Add(Field(f.Label, _violationCombo));
                    continue;
                }
                if (f.Key == "decision")
                {
                    FlushPair();
                    _decisionCombo = new ComboBox
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        MaxDropDownHeight = 360, Height = 44,
                        CornerRadius = new CornerRadius(10),
                        Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"),
                        FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
                    };
                    _ctls.Add((f, _decisionCombo));
                    fp.Children.Add(Field(f.Label, _decisionCombo));
                    continue;
                }

                Control c;
                // Reasons are not added to `_ctls`; their value comes from `_reasonChecks`, joined
                // with commas in `Generate`.
                if (f.Key == "reasons" && f.Options is { Length: > 0 })
                {
                    // Multi-select check fields (selected labels joined with commas).
                    FlushPair();
                    var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
                    foreach (var o in f.Options)
                    {
                        var chk = new CheckBox { Content = o, FontSize = 12.5, Margin = new Thickness(0, 0, 16, 0) };
                        _reasonChecks.Add(chk);
                        wrap.Children.Add(chk);
                    }
                    fp.Children.Add(Field(f.Label, wrap));
                    continue;
                }
                if (f.Options is { Length: > 0 })
                {
                    var cb = new ComboBox
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Height = 44, CornerRadius = new CornerRadius(10),
                        Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"),
                        FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
                    };
                    foreach (var o in f.Options) cb.Items.Add(new ComboBoxItem { Content = o });
                    // The first option is preselected, so an option combo always yields a value
                    // unless its list is empty.
                    cb.SelectedIndex = 0;
                    c = cb;
                }
                else if (f.Multiline)
                {
                    c = new TextBox
                    {
                        MinHeight = 80, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                        CornerRadius = new CornerRadius(10), Background = Tok("InputBg"),
                        BorderBrush = Tok("InputBorder"), FontSize = 13.5,
                        VerticalContentAlignment = VerticalAlignment.Top,
                        Text = Resolve(f.Default),
                    };
                }
                else
                {
                    c = new TextBox
                    {
                        Text = Resolve(f.Default), Height = 44, CornerRadius = new CornerRadius(10),
                        Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"),
                        FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
                    };
                }
                _ctls.Add((f, c));
                // Multiline boxes always take a full row. Single-line ones are queued and flushed
                // as soon as two are waiting.
                if (f.Multiline) { FlushPair(); fp.Children.Add(Field(f.Label, c)); }
                else { pending.Add(Field(f.Label, c)); if (pending.Count == 2) FlushPair(); }
            }
            // Emits a single field left over at the end of the list.
            FlushPair();
            page.Children.Add(new Border
            {
                Background = Tok("SubBg"), BorderBrush = Tok("CardBorder"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10), Child = fp,
            });
        }

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
        };
        var ok = new Button { Classes = { "primary" }, Content = "⤓  توليد PDF", Height = 44, Padding = new Thickness(16, 0) };
        // The button awaits `Generate`, which closes the dialog itself after a successful save; a
        // failure message leaves the form open.
        ok.Click += async (_, _) => await Generate();
        var cancel = new Button { Classes = { "secondary" }, Content = "خروج", Height = 44, Padding = new Thickness(14, 0) };
        cancel.Click += (_, _) => Close();
        actions.Children.Add(ok);
        actions.Children.Add(cancel);
        page.Children.Add(actions);

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };

        Content = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = new Avalonia.Controls.ScrollViewer { Content = page },
        };

        Opened += (_, _) =>
        {
            // The scrim is attached only when the owner is a `Window`; with no owner, nothing is
            // dimmed.
            if (Owner is Window p) _scrim = Modal.AttachScrim(p);
        };
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };

        // Fired without awaiting, so the window appears at once and the degree chips fill in when
        // the catalog arrives. It runs only when the form contains a degree field.
        if (_degreePanel != null) _ = LoadCatalog();
    }

    private async Task LoadCatalog()
    {
        // Login and the catalog fetch sit outside the try block, so only the stage lookup below is
        // guarded. A failure there keeps `_catalogStage` at "primary".
        await MidaLix.Services.ApiClient.Instance.EnsureLoginAsync();
        _catalog = await MidaLix.Services.ApiClient.Instance.GetBehaviorCatalogAsync();
        try
        {
            var stages = await MidaLix.Services.ApiClient.Instance.GetStagesAsync();
            // Prefers the stage whose id matches the client's current stage, then the first stage,
            // then an empty name, which maps to "primary".
            var stageName = stages.FirstOrDefault(s => s.Id
                == MidaLix.Services.ApiClient.Instance.CurrentStageId)?.Name
                ?? stages.FirstOrDefault()?.Name ?? "";
            // A stage name containing either of the two listed substrings selects the combined
            // intermediate/secondary articles; any other name selects "primary".
            _catalogStage = (stageName.Contains("متوسط") || stageName.Contains("ثانوي"))
                ? "intermediate_secondary" : "primary";
        }
        catch { }
        RefreshDegrees();
    }

    /// <summary>
    /// Narrows the catalog to articles of the school system, the current stage and the students
    /// target. Degrees, violations and procedures all come from this one filter.
    /// </summary>
    private IEnumerable<MidaLix.Services.BehaviorArticleDto> StageArticles() =>
        _catalog.Where(a => a.System == "school" && a.Stage == _catalogStage
                            && a.Target == "students");

    /// <summary>Renders the degree chips from the catalog, then the lists.</summary>
    private void RefreshDegrees()
    {
        if (_degreePanel == null) return;
        _degreePanel.Children.Clear();
        _selectedDegree = null;
        // One chip per distinct degree, in ascending order. For example, articles with degrees 3,
        // 1, 3 give chips for 1 and 3.
        foreach (var d in StageArticles().Select(a => a.Degree).Distinct().OrderBy(d => d))
        {
            var deg = d;
            var rb = new RadioButton
            {
                Content = "الدرجة " + Ar.Num(d), GroupName = "mzDegree",
                Tag = d, FontSize = 12.5, Margin = new Thickness(0, 0, 16, 0),
            };
            rb.IsCheckedChanged += (_, _) =>
            {
                // Only the check event matters; the event fired for the button being unchecked in
                // the same group is ignored, so the lists refresh once per change.
                if (rb.IsChecked == true) { _selectedDegree = deg; RefreshViolations(); }
            };
            _degreePanel.Children.Add(rb);
        }
        // `_selectedDegree` was just cleared, so this call leaves both lists empty until a chip is
        // chosen.
        RefreshViolations();
    }

    /// <summary>Dynamic mapping: the degree drives both list controls.</summary>
    private void RefreshViolations()
    {
        _suppress = true;
        var deg = _selectedDegree;
        if (_violationCombo != null)
        {
            _violationCombo.Items.Clear();
            // Problems from every article of the chosen degree are flattened in article-number
            // order. Duplicate texts across articles stay as separate items.
            if (deg != null)
                foreach (var v in StageArticles().Where(a => a.Degree == deg)
                         .OrderBy(a => a.ArticleNo).SelectMany(a => a.Problems))
                    _violationCombo.Items.Add(new ComboBoxItem { Content = v });
            // Nothing stays selected after a refresh, so `Generate` sends no violation until the
            // user picks one again.
            _violationCombo.SelectedIndex = -1;
        }
        if (_decisionCombo != null)
        {
            _decisionCombo.Items.Clear();
            if (deg != null)
                foreach (var p in StageArticles().Where(a => a.Degree == deg)
                         .OrderBy(a => a.ArticleNo).SelectMany(a => a.Procedures))
                    _decisionCombo.Items.Add(new ComboBoxItem { Content = p });
            _decisionCombo.SelectedIndex = -1;
        }
        _suppress = false;
    }

    private string Resolve(string? def) => def switch
    {
        "@date" => _hijri,
        "@year" => _yearStr,
        _ => def ?? "",
    };

    private async Task Generate()
    {
        // Stops before any network call when no recipients are selected.
        if (_students.Count == 0)
        { await Info("تنبيه", "لا يوجد مستلمون محدّدون."); return; }

        await MidaLix.Services.ApiClient.Instance.EnsureLoginAsync();

        var data = new Dictionary<string, string>();
        // The degree comes from the checked radio button and is sent as an ordinal word, not as a
        // number.
        if (_selectedDegree != null) data["degree"] = Ordinal(_selectedDegree.Value);
        if (_reasonChecks.Count > 0)
        {
            // Checked labels are joined with commas and no spaces, in option order. The key is
            // omitted when nothing is checked.
            var reasons = string.Join(",", _reasonChecks
                .Where(c => c.IsChecked == true).Select(c => c.Content?.ToString()));
            if (!string.IsNullOrWhiteSpace(reasons)) data["reasons"] = reasons;
        }
        foreach (var (f, c) in _ctls)
        {
            // Combo boxes give the text of the selected item; text boxes give their text. Any
            // other control type gives null and is skipped.
            var val = c is ComboBox cb ? (cb.SelectedItem as ComboBoxItem)?.Content?.ToString()
                      : c is TextBox tb ? tb.Text : null;
            // Blank or whitespace-only values are left out of `data`, and kept values are trimmed.
            // A field the user cleared is therefore absent rather than empty.
            if (!string.IsNullOrWhiteSpace(val)) data[f.Key] = val!.Trim();
        }

        // `year` is taken from the entered year field, so it is null for kinds without one or when
        // that field was cleared. Missing student details are sent as empty strings.
        var body = new
        {
            kind = _kind,
            title = _title,
            hijri = _hijri,
            year = data.TryGetValue("year", out var yr) ? yr : null,
            data,
            students = _students.Select(s => new
            {
                name = s.Name, grade = s.Class ?? "", section = s.Section ?? "",
                nationalId = s.NationalId ?? "", nationality = s.Nationality ?? "",
            }).ToList(),
        };

        // A null result is treated as a server or connection failure and leaves the form open.
        var bytes = await MidaLix.Services.ApiClient.Instance
            .PostReportAsync("api/reports/mowazba-form", body);
        if (bytes == null)
        { await Info("تعذّر", "تعذّر إنشاء النموذج. تأكد من الاتصال بالخادم."); return; }

        // The file name depends only on the kind, so each run for the same kind overwrites the
        // previous PDF in the temp folder.
        var path = Path.Combine(Path.GetTempPath(), $"mowazba-{_kind}.pdf");
        // An `IOException`, for example when the previous PDF of this kind is still open in a
        // viewer, shows a message and keeps the dialog open for another try.
        try { await File.WriteAllBytesAsync(path, bytes); }
        catch (IOException) { await Info("تعذّر", "تعذّر حفظ النموذج. أغلق الملف المفتوح ثم أعد المحاولة."); return; }
        try
        {
            // Asks the platform to open the file. Only an exception leads to the saved-path
            // message; a false result from the launcher is not checked.
            if (TopLevel.GetTopLevel(this) is { } top)
                await top.Launcher.LaunchUriAsync(new Uri(path));
        }
        catch
        {
            await Info("تم الحفظ", "تم حفظ النموذج في:\n" + path);
        }
        // Reached after both a successful launch and the saved-path message.
        Close();
    }

    private static int HijriYear(DateTime d)
    {
        // Uses the Umm al-Qura calendar, falling back to a fixed offset from the Gregorian year if
        // the calendar throws.
        try { return new System.Globalization.UmAlQuraCalendar().GetYear(d); }
        catch { return d.Year - 579; }
    }

    /// <summary>
    /// Stacks a label above the given control; every form entry, whether paired or full width, is
    /// wrapped this way.
    /// </summary>
    private static Control Field(string label, Control c)
        => new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") },
                c,
            },
        };

    private Task Info(string t, string m)
    {
        // Shows nothing and completes at once when the dialog has no `Window` as its top level;
        // otherwise it awaits the message dialog's closing.
        if (TopLevel.GetTopLevel(this) is not Window p) return Task.CompletedTask;
        return new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(p);
    }
}
