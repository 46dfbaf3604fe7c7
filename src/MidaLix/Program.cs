/*
 * Starts the app in one of three modes picked from the command-line arguments: a console check of
 * the API, a headless capture of one view to a PNG file, or the normal desktop UI. Velopack hooks
 * and the Arabic UI culture are set up first, in that order, before any mode runs. Capture mode
 * sets the static Headless flag, builds the window named by a key, and shows it. It then pumps the
 * dispatcher for a while and saves the rendered frame. For "scrimdemo" keys, the key is stored in
 * _scrimDemo while the window is chosen and read only after Show, when ApplyScrimDemo lays dialog
 * cards over the main window's overlay layer.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.WebView.Desktop;
using MidaLix.Services;
using MidaLix.Views;

namespace MidaLix;

class Program
{
    /// <summary>
    /// Set to true only by CaptureShot, before the headless app is set up and before any window is
    /// built; the --apitest and desktop paths leave it false.
    /// </summary>
    public static bool Headless;

    /// <summary>
    /// Runs the main thread in a single-threaded COM apartment, which Windows UI features such as
    /// the clipboard and drag-and-drop expect.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must run first — it handles install/update/uninstall hooks.
        try { Velopack.VelopackApp.Build().Run(); } catch { }

        // "--shot <out.png> [login|<stepId>] [<width>x<height>]" renders a view headlessly
        // (no desktop session needed) and saves it as a PNG — useful for checking the UI.
        // "--apitest" does a quick login + students fetch against the API.

        // Force the Arabic UI culture regardless of the machine's locale.
        try
        {
            // If the culture can't be created, the empty catch leaves the machine's culture in
            // place and startup goes on.
            var ar = new System.Globalization.CultureInfo("ar-SA");
            // The default covers threads started later; the next two lines also set the running
            // thread, so both existing and future threads show Arabic resources.
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ar;
            System.Globalization.CultureInfo.CurrentUICulture = ar;
            System.Threading.Thread.CurrentThread.CurrentUICulture = ar;
        }
        catch { }

        // --apitest is checked before --shot, so when both are given only the API check runs.
        if (Array.IndexOf(args, "--apitest") >= 0)
        {
            // Main is synchronous, so it blocks on the task here; the return below keeps any
            // window from opening.
            ApiTest().GetAwaiter().GetResult();
            return;
        }
        // Capture mode never reaches StartWithClassicDesktopLifetime; CaptureShot sets up its own
        // headless platform instead.
        int shot = Array.IndexOf(args, "--shot");
        if (shot >= 0)
        {
            // The token right after --shot is always taken as the output path, whatever it looks
            // like; "shot.png" is used only when --shot is the last argument.
            string outPath = shot + 1 < args.Length ? args[shot + 1] : "shot.png";
            string? nav = null;
            // Default capture size, used when no WxH token follows.
            int w = 1100, h = 740;
            // Every later token matching WxH sets the size, and any other token replaces nav, so
            // the last one of each kind wins. Example: "--shot a.png students 1280x800" gives
            // outPath a.png, nav "students", w 1280, h 800.
            for (int i = shot + 2; i < args.Length; i++)
            {
                // Digits too large for an int make int.Parse throw, which ends the process before
                // anything is rendered.
                var m = System.Text.RegularExpressions.Regex.Match(args[i], @"^(\d+)x(\d+)$");
                if (m.Success) { w = int.Parse(m.Groups[1].Value); h = int.Parse(m.Groups[2].Value); }
                else nav = args[i];
            }
            CaptureShot(outPath, nav, w, h);
            return;
        }
        // No AutoInstanceCheck — a second instance stays alive instead of asking the first to focus (which stole focus from other apps).
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // "scrimdemo*": dims the main window with a scrim and docks dialog cards on top of it —
    // "-manage" the manage-classes window plus the delete confirmation, "-nested" the student
    // form with an input dialog stacked on it, "-student" the student form, otherwise a delete confirmation.
    static string? _scrimDemo;

    /// <summary>
    /// The dialogs are never opened as windows; their content is lifted into the main window's
    /// overlay, so the capture shows them as cards over the dimmed page.
    /// </summary>
    static void ApplyScrimDemo(MainWindow main, string which)
    {
        // Processes queued UI work so the just-shown window has laid out and its overlay layer can
        // be found.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var overlay = Avalonia.Controls.Primitives.OverlayLayer.GetOverlayLayer(main);
        // Without an overlay layer nothing is added, and the capture shows the bare main window.
        if (overlay is null) return;

        // A semi-transparent border stretched over the whole overlay acts as the dimming scrim
        // under the cards.
        var scrim = new Avalonia.Controls.Border { Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#730F172A")) };
        // Re-sizes the scrim to the overlay's bounds on every layout pass, so it keeps covering
        // the window if the bounds change after this call.
        EventHandler fit = (_, _) => { scrim.Width = overlay.Bounds.Width; scrim.Height = overlay.Bounds.Height; };
        overlay.LayoutUpdated += fit;
        // Called once at once so the scrim has a size even before the next layout pass.
        fit(null, EventArgs.Empty);
        overlay.Children.Add(scrim);

        // Checked in this order: a key containing both "manage" and "nested" takes this branch.
        if (which.Contains("manage"))
        {
            // The sections panel is made visible only if the content is a Grid whose second child
            // is a Border; with any other layout it stays hidden.
            var manage = new MidaLix.Views.ManageClassesWindow();
            // Show the sections panel (normally hidden until a class is picked).
            if (manage.Content is Avalonia.Controls.Grid g && g.Children.Count > 1 &&
                g.Children[1] is Avalonia.Controls.Border sectionsPanel)
                sectionsPanel.IsVisible = true;
            // Cards are added in order, so the delete confirmation added next is drawn above the
            // manage window.
            AddCard(overlay, manage, main.Width, main.Height);
            AddCard(overlay, new MidaLix.Views.ConfirmDeleteDialog("١ فصل و ٦ صف",
                "يبقى الطلاب دون صف/فصل (لا تُحذف بياناتهم)، ولا يمكن التراجع عن هذا الإجراء."), main.Width, main.Height);
        }
        else if (which.Contains("nested"))
        {
            // A student form with its veil shown, and an input dialog stacked on top.
            var studentDlg = new MidaLix.Views.AddEditStudentDialog();
            // Looked up by name; if no "FormVeil" border exists the form is shown without its
            // veil.
            var veil = studentDlg.FindControl<Avalonia.Controls.Border>("FormVeil");
            if (veil is not null) veil.IsVisible = true;
            // The input dialog added next sits above the veiled student form, which gives the
            // stacked look.
            AddCard(overlay, studentDlg, main.Width, main.Height);
            AddCard(overlay, new MidaLix.Views.InputDialog("صف جديد", "اسم الصف", "", "مثال: الأول الابتدائي"), main.Width, main.Height);
        }
        else
        {
            // "scrimdemo" → confirm-delete; "scrimdemo-student" → add/edit student form
            var dlg = which.EndsWith("student")
                ? (Avalonia.Controls.Window)new MidaLix.Views.AddEditStudentDialog()
                : new MidaLix.Views.ConfirmDeleteDialog("الفصل ٢",
                    "سيُحذف هذا الفصل من «الأول الابتدائي» نهائياً، ولا يمكن التراجع عن هذا الإجراء.",
                    "يرتبط بهذا الفصل ٤٠ طالباً سيبقَون في صفهم دون فصل.");
            // Keys ending in "student" get the student form; any other key in this branch,
            // "scrimdemo" included, gets the delete confirmation.
            AddCard(overlay, dlg, main.Width, main.Height);
        }
    }

    // Place a dialog's content (no real window) centered inside the overlay layer.
    static void AddCard(Avalonia.Controls.Primitives.OverlayLayer overlay, Avalonia.Controls.Window dlg, double w, double h)
    {
        // A dialog whose content isn't a Control adds no card.
        if (dlg.Content is not Avalonia.Controls.Control card) return;
        // Detaching the content first leaves the control with only one parent when it moves into
        // the overlay.
        dlg.Content = null;
        overlay.Children.Add(card);
        // Measured against the main window's size, so DesiredSize is the card's own size within
        // that space.
        card.Measure(new Avalonia.Size(w, h));
        // OverlayLayer is a Canvas, so the Canvas.Left/Top values below place the card.
        var s = card.DesiredSize;
        // Centres the card and clamps at 0. Example: w = 1100 and a card 500 wide gives left (1100
        // − 500) / 2 = 300; a card wider than the window is pinned to the left edge.
        Avalonia.Controls.Canvas.SetLeft(card, Math.Max(0, (w - s.Width) / 2));
        Avalonia.Controls.Canvas.SetTop(card, Math.Max(0, (h - s.Height) / 2));
    }

    static void CaptureShot(string outPath, string? navKey, int width, int height)
    {
        // Set before setup and before any view is constructed, so code that reads the flag while
        // building sees it already true.
        Headless = true;
        // Skia with UseHeadlessDrawing = false renders real pixels, so the frame captured later
        // holds the actual UI. SetupWithoutStarting starts no lifetime or main loop; this method
        // drives the dispatcher itself.
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithoutStarting();

        Avalonia.Controls.Window window;
        // Keys are compared exactly. Unknown keys fall to the final branch, which passes the key
        // to MainWindow.NavigateTo. Only the MainWindow and support branches use the width and
        // height arguments; the other dialogs keep their own sizes, and the wrapped views below
        // get fixed right-to-left windows. "studentdialogerr" builds the same dialog as
        // "studentdialog" and differs only in the call made after Show.
        if (navKey == "login") window = new LoginWindow();
        else if (navKey == "confirm") window = new ConfirmDialog("حذف الطلاب", "هل تريد حذف ٢ طالباً نهائياً؟ لا يمكن التراجع عن هذا الإجراء.", "حذف", true);
        else if (navKey == "customsched") window = new CustomScheduleDialog();
        else if (navKey == "recippick") window = new RecipientPickerDialog("student", Array.Empty<MidaLix.Services.ScheduleRecipientDto>());
        else if (navKey == "replydetail") window = new MidaLix.Views.ReplyDetailDialog(new MidaLix.Services.ReplyDto {
            Id = 1, SenderMobile = "966500000000", StudentName = "سامي خالد ناصر الحربي",
            ClassName = "الرابع الابتدائي", SectionName = "٧", Kind = "link",
            Text = "عذر غياب الطالب سامي خالد الحربي — مرفق التقرير الطبي.",
            ReceivedAt = new DateTime(2025, 11, 5, 10, 26, 0),
            SourceKind = "absent", SourceRecordId = 99, SourceRecordDate = new DateTime(2025, 11, 5),
            SourceMessage = "نشعركم بغياب ابنكم الطالب سامي يوم الأربعاء ٢ ربيع الثاني.\nhttps://sa.gl/abc123"
        });
        else if (navKey == "studentdialog") window = new AddEditStudentDialog();
        else if (navKey == "studentdialogerr") window = new MidaLix.Views.AddEditStudentDialog();
        else if (navKey == "movedialog") window = new MidaLix.Views.MoveStudentsDialog(12, "الأول الابتدائي");
        else if (navKey == "groupdlg") window = new MidaLix.Views.GroupMembersDialog(1, "مجموعة تجربة");
        else if (navKey == "subuserdlg") window = new MidaLix.Views.AddEditSubUserDialog(null);
        else if (navKey == "billing") window = new Window { Width = 940, Height = 760,
            Content = new MidaLix.Views.BillingView(),
            FlowDirection = Avalonia.Media.FlowDirection.RightToLeft,
            Background = Avalonia.Media.Brushes.White };
        else if (navKey == "msgreports") window = new Window { Width = 1040, Height = 720,
            Content = new MidaLix.Views.MessagesReportView(),
            FlowDirection = Avalonia.Media.FlowDirection.RightToLeft,
            Background = Avalonia.Media.Brushes.White };
        else if (navKey == "forms") window = new Window { Width = 1000, Height = 700,
            Content = new MidaLix.Views.FormsListView(),
            FlowDirection = Avalonia.Media.FlowDirection.RightToLeft,
            Background = Avalonia.Media.Brushes.White };
        else if (navKey == "formbuilder") window = new MidaLix.Views.FormBuilderDialog(null);
        else if (navKey == "manageclasses") window = new ManageClassesWindow();
        else if (navKey == "inputdlg") window = new InputDialog("صف جديد", "اسم الصف", "", "مثال: الأول الابتدائي");
        else if (navKey == "behaviorconfirm") window = new AddBehaviorConfirmDialog(2);
        else if (navKey == "inputalert") window = new InputAlertDialog("النص مطلوب", "يرجى إدخال نص الملاحظة أو الإذن قبل الإضافة.", "حسناً", "إلغاء");
        else if (navKey == "loadingdemo")
        {
            // The overlay and its host window share one fixed size, so the overlay fills the
            // capture.
            var ov = new LoadingOverlay { Width = 520, Height = 420 };
            // A fixed percentage captures the bar part-filled alongside the message.
            ov.Show("جارٍ إنشاء الكشف…"); ov.SetPercent(47);
            window = new Window { Width = 520, Height = 420, Background = Avalonia.Media.Brushes.White, Content = ov };
        }
        else if (navKey == "confirmdelete")
            window = new ConfirmDeleteDialog("الفصل ٢",
                "سيُحذف هذا الفصل من «الأول الابتدائي» نهائياً، ولا يمكن التراجع عن هذا الإجراء.",
                "يرتبط بهذا الفصل ٤٠ طالباً سيبقَون في صفهم دون فصل.");
        else if (navKey == "mergedialog") window = new MidaLix.Views.MergeSectionsDialog(
            new System.Collections.Generic.List<MidaLix.Services.ClassOverviewDto> {
                new MidaLix.Services.ClassOverviewDto { Id = 1, Name = "الأول الابتدائي", Total = 88,
                    Sections = new System.Collections.Generic.List<MidaLix.Services.SectionCountDto> {
                        new MidaLix.Services.SectionCountDto { SectionId = 1, SectionName = "فصل ١", Count = 30 },
                        new MidaLix.Services.SectionCountDto { SectionId = 2, SectionName = "فصل ٢", Count = 29 },
                        new MidaLix.Services.SectionCountDto { SectionId = 3, SectionName = "فصل ٣", Count = 29 }}} });
        else if (navKey == "teacherdialog") window = new AddEditTeacherDialog();
        else if (navKey == "sendprefilled")
        {
            // Sized from the command line, like every MainWindow built in this method.
            var main = new MainWindow { Width = width, Height = height };
            // Opens the send page already filled with three name and mobile pairs of kind
            // "student".
            main.NavigateToSend(new[]
            {
                ("أحمد محمد العتيبي", "0551234567"),
                ("خالد علي الزهراني", "0567654321"),
                ("سعد فهد القحطاني", "0509998887"),
            }, "student");
            window = main;
        }
        else if (navKey == "studentsfilter")
        {
            var main = new MainWindow { Width = width, Height = height };
            main.NavigateTo("students");
            // If navigation produced another view type, the demo filter is skipped and the plain
            // page is captured.
            if (main.PageContent is MidaLix.Views.StudentsView sv) sv.ApplyDemoFilter();
            window = main;
        }
        else if (navKey == "supportdemo")
        {
            // The Support page with a few sample tickets.
            var main = new MainWindow { Width = width, Height = height };
            main.NavigateTo("support");
            // As above, the sample tickets are applied only when the page is a SupportView.
            if (main.PageContent is MidaLix.Views.SupportView sv) sv.ApplyDemo();
            window = main;
        }
        else if (navKey == "supportdialog")
        {
            // The in-app Support dialog, on its own.
            window = new MidaLix.Views.SupportDialog { Width = width, Height = height };
        }
        else if (navKey == "supportticket")
        {
            // The ticket-conversation popup (read-only detail view), on its own.
            var t = new MidaLix.Services.SupportTicketDetailDto
            {
                Id = 1001, Ref = "DS-1001", Type = "problem", Category = "رصد الحضور والغياب",
                Status = "processing", Subject = "هناك مشكلة", CreatedAt = DateTime.Today,
                HasAttachment = true, Body = "هناك مشكلة وتحتاج لحل\n\nشكرا لكم",
                Messages = new() { new() { Id = 1, FromSupport = true, Body = "سيتم حلها إن شاء الله", AuthorName = "فريق الدعم", CreatedAt = DateTime.Today } },
            };
            // The ticket is built in memory with one reply marked as from support, so the dialog
            // has a conversation to show.
            window = new MidaLix.Views.SupportTicketDialog(0, t) { Width = width, Height = height };
        }
        else if (navKey == "supportsuggestion")
        {
            var sd = new MidaLix.Views.SupportDialog { Width = width, Height = height };
            // Demo state is set before Show, so the first rendered frame already shows it.
            sd.DemoSuggestion();
            window = sd;
        }
        else if (navKey == "supportsuccess")
        {
            var sd = new MidaLix.Views.SupportDialog { Width = width, Height = height };
            // Same pattern as the suggestion demo, showing the success state.
            sd.DemoSuccess();
            window = sd;
        }
        else if (navKey == "importpreview")
        {
            // The preview screen of Excel student import, filled from a local sheet if it's
            // around, otherwise from a few sample rows.
            var path = @"C:\Users\demo\Downloads\StudentGuidance (1).xls";
            MidaLix.Services.ImportSheet sheet;
            // When the file is missing, the sheet is built in memory so the preview still has
            // data.
            if (System.IO.File.Exists(path))
                sheet = MidaLix.Services.StudentImport.ParseSheet(path);
            else
            {
                // Guess indices point at positions in the header array below: name 0, ID 1,
                // mobiles 2 and 3, class 4, notes 5.
                sheet = new MidaLix.Services.ImportSheet { SheetName = "Sheet1",
                    GuessName = 0, GuessNationalId = 1, GuessMobile = 2, GuessMobile2 = 3, GuessNotes = 5, GuessClass = 4 };
                var hdr = new[] { "اسم الطالب", "رقم الهوية", "جوال", "جوال ولي الأمر", "الصف", "ملاحظات" };
                // Each column's Index equals its position in the header array, which the Guess
                // values rely on.
                for (int i = 0; i < hdr.Length; i++) sheet.Columns.Add(new MidaLix.Services.ImportColumn { Index = i, Header = hdr[i] });
                // Each row has six cells in header order; empty strings stand for missing optional
                // values.
                sheet.Rows.Add(new[] { "أحمد محمد العتيبي", "1102233445", "0501112233", "0509998877", "1411", "متفوق" });
                sheet.Rows.Add(new[] { "خالد سعد القحطاني", "1099887766", "0533445566", "", "1411", "" });
                sheet.Rows.Add(new[] { "فهد ناصر الدوسري", "1077553311", "0544332211", "0566554433", "1411", "يحتاج متابعة" });
            }
            window = new MidaLix.Views.ImportPreviewDialog(sheet, new System.Collections.Generic.Dictionary<string, string>());
        }
        else if (navKey == "stagepicker") window = new MidaLix.Views.StagePickerDialog();
        else if (navKey == "loginstage")
        {
            // The real login screen with the stage step already revealed.
            var lw = new MidaLix.Views.LoginWindow();
            // Reveals the stage step before Show, so the first frame includes it.
            lw.RevealStageDemo();
            window = lw;
        }
        else if (navKey == "absence") window = new MidaLix.Views.AddAbsenceDialog(new System.Collections.Generic.List<(int, string, string)> { (1, "أحمد محمد العتيبي", "0551234567"), (2, "خالد علي الزهراني", "0567654321"), (3, "سعد فهد القحطاني", "0509998887") });
        else if (navKey == "latedlg") window = new MidaLix.Views.AddLateDialog(new System.Collections.Generic.List<(int, string, string)> { (1, "أحمد محمد العتيبي", "0551234567"), (2, "خالد علي الزهراني", "0567654321") });
        else if (navKey == "absenceperiods") { var p = new MidaLix.Views.AddAbsenceDialog(new System.Collections.Generic.List<(int, string, string)> { (1, "أحمد محمد العتيبي", "0551234567") }); p.RevealPeriodsDemo(); window = p; }
        else if (navKey == "latecalc") window = new MidaLix.Views.LateCalcDialog();
        else if (navKey == "notedlg") window = new MidaLix.Views.AddNoteDialog(new System.Collections.Generic.List<(int, string, string)> { (1, "أحمد محمد العتيبي", "0551234567"), (2, "خالد علي الزهراني", "0567654321") });
        else if (navKey == "reportopts") window = new MidaLix.Views.SheetOptionsDialog("كشف الغياب");
        else if (navKey == "flexdialog") window = new MidaLix.Views.FlexibleReportDialog();
        else if (navKey == "letterdialog") window = new MidaLix.Views.LetterComposeDialog(new MidaLix.Views.LetterComposeDialog.Recipient[] {
                new(1, "أحمد محمد العتيبي", "الأول الابتدائي", "١", "1012345678", "سعودي"),
                new(2, "خالد علي الزهراني", "الأول الابتدائي", "٢", "1087654321", "سعودي") });
        else if (navKey == "healthform") window = new MidaLix.Views.ParentFormDialog("health", "تحويل للوحدة الصحية", new[] {
                new MidaLix.Views.ParentFormDialog.FormField("العام الدراسي"),
                new MidaLix.Views.ParentFormDialog.FormField("الجنسية"),
                new MidaLix.Views.ParentFormDialog.FormField("عنوان السكن"),
                new MidaLix.Views.ParentFormDialog.FormField("نوع جهة التحويل", new[] { "مستشفى", "مركز صحي", "مستوصف", "أخرى" }),
                new MidaLix.Views.ParentFormDialog.FormField("اسم جهة التحويل"),
                new MidaLix.Views.ParentFormDialog.FormField("سبب التحويل"),
                new MidaLix.Views.ParentFormDialog.FormField("النوع", new[] { "طالب", "معلم" }) },
            new[] { new MidaLix.Views.ParentFormDialog.FormStudent("أحمد محمد العتيبي", "الأول الابتدائي", "١"),
                    new MidaLix.Views.ParentFormDialog.FormStudent("خالد علي الزهراني", "الأول الابتدائي", "٢") });
        else if (navKey == "sendconfirm") window = new MidaLix.Views.SendConfirmDialog(5, 2, 3, "واتساب", "أحمد محمد العتيبي",
                "عزيزي ولي أمر الطالب أحمد محمد العتيبي (الأول الابتدائي)،\nنفيدكم بغيابه اليوم الأحد ١٤٤٧/١٢/١٩. مدرسة النموذج الابتدائية.",
                "تُرسل عبر واتساب (لا تُحسب من رصيد الرسائل القصيرة)");
        else if (navKey == "behaviordlg") window = new MidaLix.Views.AddBehaviorDialog(new System.Collections.Generic.List<(int, string, string)> { (1, "أحمد محمد العتيبي", "0551234567"), (2, "خالد علي الزهراني", "0567654321") });
        else if (navKey == "behaviorwin") window = new MidaLix.Views.BehaviorLogWindow();
        else if (navKey == "absencewin") window = new MidaLix.Views.AttendanceLogWindow("absent");
        else if (navKey == "latewin") window = new MidaLix.Views.AttendanceLogWindow("late");
        else if (navKey == "noteslogwin") window = new MidaLix.Views.AttendanceLogWindow("note");
        else if (navKey == "editbehavior") window = new MidaLix.Views.EditBehaviorDialog(new MidaLix.Services.BehaviorRecordDto { Id = 1, StudentName = "أحمد محمد العتيبي", BehaviorType = "مخالفة", Details = "عدم التقيد بالزي المدرسي", Degree = 1, Deduction = 1, SchoolRole = "تنبيه شفهي", Date = DateTime.Today });
        else if (navKey == "editabsence") window = new MidaLix.Views.EditAttendanceDialog(new MidaLix.Services.AttendanceRecordDto { Id = 1, StudentName = "خالد علي الزهراني", Status = "absent", Type = "غياب بدون عذر", Degree = 1, Notes = "بدون عذر — يوم كامل", Date = DateTime.Today }, "absent");
        else if (navKey == "editlate") window = new MidaLix.Views.EditAttendanceDialog(new MidaLix.Services.AttendanceRecordDto { Id = 1, StudentName = "سعد فهد القحطاني", Status = "late", Type = "تأخر عن حصة", Degree = 1, Notes = "بعذر — الحصة الثالثة — مدة التأخير: 10 دقيقة — تأخر بعد الفسحة", Date = DateTime.Today }, "late");
        else if (navKey == "loading")
        {
            // Fixed sample values give the determinate bar the same state in every capture.
            var ld = new LoadingDialog("استيراد الطلاب", "جارٍ إضافة الطلاب…", determinate: true);
            ld.SetProgress(8, 24);
            window = ld;
        }
        else if (navKey == "updatedlg")
        {
            // Release notes in list markup with update: true; the "changelog" key passes plain
            // lines with update: false, so both renderings can be compared.
            window = new UpdateDialog("1.4.0", @"## الجديد في هذا التحديث
- شاشة الدعم الفني والتذاكر صارت نافذة منبثقة بعرض الشاشة
- إضافة سجلّ التغييرات إلى نافذة التحديث
- تحسين سرعة فتح قائمة الطلاب
- إصلاح عدم ظهور تقارير الغياب الأسبوعية",
                update: true);
        }
        else if (navKey == "changelog")
        {
            // Plain-line release notes, to judge how they render in the update dialog.
            window = new UpdateDialog("1.0.9",
                "الجديد في هذا الإصدار:\n- شاشة «الدعم الفني والتذاكر»: أرسل مشكلة تقنية أو اقتراح تحسين، أرفق صورة، وتابع ردود فريق الدعم وحالة التذكرة\n- عرض تفاصيل التذكرة والمحادثة في نافذة منبثقة بعرض الشاشة\n- نافذة التحديث تعرض الآن أبرز التغييرات في كل إصدار\n- تحسينات وإصلاحات عامة",
                update: false);
        }
        else if (navKey == "updateprogress")
        {
            // Same dialog type as "loading", captured with fixed progress values under update
            // titles.
            var up = new LoadingDialog("جارٍ تحديث إتقان", "يتم تنزيل التحديث…", determinate: true);
            up.SetProgress(43, 100);
            window = up;
        }
        else if (navKey == "crop")
        {
            // a synthetic picture to crop — two rectangles plus a circle
            var src = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize(320, 220), new Avalonia.Vector(96, 96));
            // The drawing context is disposed at the end of this block, before Save reads the
            // bitmap.
            using (var dc = src.CreateDrawingContext())
            {
                dc.DrawRectangle(Avalonia.Media.Brushes.SteelBlue, null, new Avalonia.Rect(0, 0, 320, 220));
                // The inner rectangle's centre is (60 + 200/2, 40 + 140/2) = (160, 110), the same
                // point as the circle, so all three shapes share one centre.
                dc.DrawRectangle(Avalonia.Media.Brushes.Orange, null, new Avalonia.Rect(60, 40, 200, 140));
                dc.DrawEllipse(Avalonia.Media.Brushes.White, null, new Avalonia.Point(160, 110), 55, 55);
            }
            // The bitmap is encoded to PNG in memory, and the dialog gets those encoded bytes
            // rather than the bitmap object.
            using var ms = new System.IO.MemoryStream();
            src.Save(ms);
            window = new MidaLix.Views.CropImageDialog(ms.ToArray());
        }
        else if (navKey is not null && navKey.StartsWith("scrimdemo"))
        {
            // This prefix test comes after all exact keys, so any key starting with "scrimdemo"
            // that no earlier branch matched ends here, on the students page.
            var main = new MainWindow { Width = width, Height = height };
            main.NavigateTo("students");
            window = main;
            _scrimDemo = navKey;     // applied once the window is up
        }
        else
        {
            // A null or empty key shows the main window on whatever page it opens with.
            var main = new MainWindow { Width = width, Height = height };
            if (!string.IsNullOrEmpty(navKey)) main.NavigateTo(navKey);
            window = main;
        }

        // Show comes first because the scrim cards need the window's overlay layer and the
        // validation demo acts on a live dialog.
        window.Show();
        // The cast holds because _scrimDemo is assigned only in the branch that builds a
        // MainWindow.
        if (_scrimDemo is not null) ApplyScrimDemo((MainWindow)window, _scrimDemo);
        // This cast matches the "studentdialogerr" branch, which always builds an
        // AddEditStudentDialog.
        if (navKey == "studentdialogerr") ((MidaLix.Views.AddEditStudentDialog)window).ShowValidationDemo();
        for (int i = 0; i < 100; i++)          // ~5 s of settling
        {
            // Each pass runs queued UI work, and the sleep gives timers and async loads time to
            // finish. The loop always runs its full count, even when nothing is left to do.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            System.Threading.Thread.Sleep(50);
        }

        // Takes the last frame rendered for the window; the null-forgiving operator means a
        // missing frame would fail at Save.
        var bmp = Avalonia.Headless.HeadlessWindowExtensions.CaptureRenderedFrame(window)!;
        // File.Create overwrites any existing file at the path.
        using var fs = System.IO.File.Create(outPath);
        bmp.Save(fs);
        // Prints the full path, since a relative outPath resolves against the current directory.
        Console.WriteLine("Saved screenshot to " + System.IO.Path.GetFullPath(outPath));
    }

    static async System.Threading.Tasks.Task ApiTest()
    {
        // Uses the shared client instance, so login state set here is the same state other code
        // sees.
        var api = ApiClient.Instance;
        bool ok = await api.EnsureLoginAsync();
        // SchoolName is printed even when login failed.
        Console.WriteLine($"login: {ok}  | school: {api.SchoolName}");
        if (!ok) { Console.WriteLine("API not reachable on http://localhost:5080"); return; }

        // Runs only after a successful login; each student is then printed on its own line with
        // ID, name, national ID and mobile.
        var students = await api.GetStudentsAsync();
        Console.WriteLine($"students fetched: {students.Count}");
        foreach (var s in students)
            Console.WriteLine($"  #{s.Id}  {s.Name}  id={s.NationalId}  mob={s.Mobile}");
    }

    /// <summary>
    /// Public static under this name, which Avalonia's design-time previewer looks for. Main uses
    /// it only for the desktop path; CaptureShot configures its own headless builder.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            // Warning-level logging surfaces data-binding / resource errors ("Binding error", "StaticResource not found")
            // that we need to see while debugging desktop UI issues.
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning)
            .UseDesktopWebView(false);            // enables in-app video playback (tutorial videos)
}
