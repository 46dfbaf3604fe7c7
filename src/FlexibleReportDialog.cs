/*
 * Builds a dialog in which the user assembles an ordered list of report columns from a fixed
 * catalog plus free-titled blank columns, sets filters and print options, and asks the server for
 * a PDF. The _selected list is the shared state: catalog buttons, the blank-column row, the
 * arrows, the remove buttons and preset loading all edit it, and RenderSelected must run after
 * each edit to rebuild the visible list. The constructor lays out every control and then starts
 * LoadAsync, which fills the class, section and preset combos through ApiClient. BuildConfig and
 * Generate read the same controls, one to serialise a saved preset as JSON, the other to post a
 * report request whose returned bytes are written to a temp file and opened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MidaLix.Services;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views
{
    /// <summary>
    /// مُنشئ الكشف المرن: اختر الأعمدة ورتّبها (Columns) وصفِّ البيانات (Rows)
    /// ثم ولّد كشفاً مخصصاً بالأعمدة المختارة فقط. يمكن حفظ تركيبة الأعمدة كقالب.
    /// </summary>
    public class FlexibleReportDialog : FormDialog
    {
        /// <summary>
        /// Catalog entry: Key is the identifier sent to the server and stored in presets, Label is
        /// the default header shown in the selected list, and Group decides which heading its add
        /// button sits under.
        /// </summary>
        private sealed record ColDef(string Key, string Label, string Group);

        /// <summary>
        /// Order matters twice: Distinct keeps the first appearance of each group, so this order
        /// sets the order of group headings, and within a group it sets button order. AddColumn and
        /// LoadPreset look keys up here; a key that is not found is shown with the key itself as
        /// its label.
        /// </summary>
        static readonly ColDef[] Catalog = new[]
        {
            new ColDef("serial","م (تسلسل)","تعريفية"),
            new ColDef("name","الاسم","تعريفية"),
            new ColDef("nationalId","رقم الهوية","تعريفية"),
            new ColDef("academicNo","السجل الأكاديمي","تعريفية"),
            new ColDef("mobile","الجوال","تعريفية"),
            new ColDef("nationality","الجنسية","تعريفية"),
            new ColDef("status","الحالة","تعريفية"),
            new ColDef("stage","المرحلة","أكاديمية"),
            new ColDef("class","الصف","أكاديمية"),
            new ColDef("section","الفصل","أكاديمية"),
            new ColDef("absence","عدد الغياب","محسوبة"),
            new ColDef("late","عدد التأخير","محسوبة"),
            new ColDef("lateMinutes","دقائق التأخير","محسوبة"),
            new ColDef("behavior","عدد المخالفات","محسوبة"),
            new ColDef("deduction","مجموع الحسم","محسوبة"),
            new ColDef("notes","عدد الملاحظات","محسوبة"),
            new ColDef("positive","عدد الإيجابيات","محسوبة"),
        };

        /// <summary>
        /// Overlay on the owner window, attached in Opened and disposed in Closed; it stays null
        /// when the dialog was opened without an owner window.
        /// </summary>
        IDisposable _scrim;
        /// <summary>
        /// Ordered columns of the report, where list position is output position. AddColumn refuses
        /// a second copy of a catalog key, but any number of blank entries can coexist.
        /// </summary>
        readonly List<SelCol> _selected = new List<SelCol>();
        RadioButton _rbStudents, _rbTeachers;
        ComboBox _cmbClass, _cmbSection, _cmbStatus, _cmbFont, _cmbOrient, _cmbPreset;
        TextBox _name, _title, _blankHeader, _presetName;
        CheckBox _shade, _bordered, _totals;
        ComboBox _dFromY, _dFromM, _dFromD, _dToY, _dToM, _dToD;
        /// <summary>
        /// Supplies the From and To values sent with the report; they are read only in Generate and
        /// are not stored in presets.
        /// </summary>
        HijriDateRangePopover _range;
        StackPanel _selPanel;
        /// <summary>
        /// Umm al-Qura calendar used by DatePicker to find the current Hijri year and by PickedDate
        /// to convert a chosen Hijri day into a DateTime.
        /// </summary>
        readonly UmAlQuraCalendar _hijri = new UmAlQuraCalendar();

        /// <summary>
        /// Mutable entry of _selected. Key is a catalog key or "blank"; IsBlank marks a user-titled
        /// empty column, whose Label is the only place its title is kept.
        /// </summary>
        sealed class SelCol { public string Key = ""; public string Label = ""; public bool IsBlank; }
        /// <summary>
        /// Stored form of one selected column; Label is written only for blank columns and left
        /// null for catalog columns, whose label is taken from Catalog again on load.
        /// </summary>
        sealed class ColItem { public string Key { get; set; } = ""; public string? Label { get; set; } }
        /// <summary>
        /// Shape of the JSON kept in a preset's Config. The same default serializer options are
        /// used to write and read it, so property names round-trip; a stored JSON lacking a
        /// property gets the default here, e.g. no FontSize gives 9.5, which matches a font combo
        /// entry.
        /// </summary>
        sealed class PresetConfig
        {
            public string Target { get; set; } = "students";
            public List<ColItem> Columns { get; set; } = new List<ColItem>();
            public bool Shade { get; set; } = true;
            public bool Bordered { get; set; } = true;
            public bool Landscape { get; set; }
            public double FontSize { get; set; } = 9.5;
            public bool Totals { get; set; }
        }

        /// <summary>
        /// Last list fetched by ReloadPresets; LoadPreset looks up the id held in the preset
        /// combo's Tag here, so this list and the combo items must be rebuilt together.
        /// </summary>
        List<ReportPresetDto> _presets = new List<ReportPresetDto>();

        /// <summary>
        /// Builds the whole UI in code from top to bottom; every field is assigned before LoadAsync
        /// is started on the last line, so the async load never meets an unassigned combo.
        /// </summary>
        public FlexibleReportDialog()
        {
            Title = "الكشف المرن";
            Width = 760; Height = 720; CanResize = true;
            MinWidth = 640; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
            FontSize = 13;
            // The window itself is transparent and undecorated; the visible frame is the rounded
            // card built near the end, whose margin leaves room for its shadow.
            Background = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            WindowDecorations = WindowDecorations.None;

            // Default columns go in before the selected-list panel exists; they appear when the
            // constructor calls RenderSelected at its end.
            foreach (var k in new[] { "serial", "name", "class", "section" }) AddColumn(k);

            var root = new StackPanel { Margin = new Thickness(20, 16), Spacing = 12 };
            root.Children.Add(new TextBlock { Text = "الكشف المرن — بنّاء الأعمدة", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
            root.Children.Add(new TextBlock { Text = "اختر الأعمدة ورتّبها، صفِّ البيانات، ثم ولّد كشفاً مخصصاً (PDF). يمكنك حفظ تركيبة الأعمدة كقالب.", FontSize = 13.5, Foreground = Tok("TextMuted"), TextWrapping = TextWrapping.Wrap });

            // الهدف
            var target = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Right };
            // Both radio buttons share one GroupName, so checking one unchecks the other.
            // BuildConfig and Generate send teachers only when that button is checked and students
            // in every other case.
            _rbStudents = new RadioButton { Content = new TextBlock { Text = "الطلاب", FlowDirection = FlowDirection.RightToLeft }, GroupName = "flextarget", IsChecked = true, FlowDirection = FlowDirection.LeftToRight };
            _rbTeachers = new RadioButton { Content = new TextBlock { Text = "المعلمون", FlowDirection = FlowDirection.RightToLeft }, GroupName = "flextarget", FlowDirection = FlowDirection.LeftToRight };
            target.Children.Add(_rbStudents); target.Children.Add(_rbTeachers);
            root.Children.Add(target);

            // بحث + فلاتر
            _name = new TextBox { Watermark = "بحث بالاسم…", Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
            _cmbClass = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
            _cmbSection = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
            _cmbStatus = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
            // A null Tag means no status filter; Generate reads the Tag with as string, so this
            // first item sends status null.
            _cmbStatus.Items.Add(new ComboBoxItem { Content = "كل الحالات", Tag = (string?)null });
            _cmbStatus.Items.Add(new ComboBoxItem { Content = "نشط", Tag = "نشط" });
            _cmbStatus.SelectedIndex = 0;
            // Star columns hold the fields and the fixed 10-pixel columns are gaps, which is why
            // Put is called with indexes 0, 2, 4 and 6.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*,10,*,10,*") };
            Put(grid, 0, Field("الصف", _cmbClass));
            Put(grid, 2, Field("الفصل", _cmbSection));
            Put(grid, 4, Field("الحالة", _cmbStatus));
            Put(grid, 6, Field("الاسم", _name));
            root.Children.Add(grid);

            // الفترة (للمحسوبة)
            _range = new HijriDateRangePopover(false);
            var rangeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*") };
            Put(rangeGrid, 0, Field("الفترة (للأعمدة المحسوبة)", _range));
            root.Children.Add(rangeGrid);
            root.Children.Add(new TextBlock { Text = "الأعمدة", FontSize = 13.5, FontWeight = FontWeight.Bold, Foreground = Tok("TextSecondary") });

            var cols = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,*"), Height = 230 };

            // الكتالوج حسب المجموعة
            var catalog = new StackPanel { Spacing = 6 };
            // One heading per distinct group, then a wrap panel of add buttons for the catalog
            // entries in that group.
            foreach (var grp in Catalog.Select(c => c.Group).Distinct())
            {
                catalog.Children.Add(new TextBlock { Text = grp, FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = Tok("BrandPrimary"), Margin = new Thickness(0, 4, 0, 0) });
                var wrap = new WrapPanel();
                foreach (var def in Catalog.Where(c => c.Group == grp))
                {
                    var b = new Button { Content = IconText(MaterialIconKind.Plus, def.Label, Tok("BrandPrimary"), 14), FontSize = 12, Foreground = Tok("BrandPrimary"), Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(9, 4), CornerRadius = new CornerRadius(8), Background = Tok("BrandTint"), BorderBrush = Tok("BrandTintBorderStrong"), BorderThickness = new Thickness(1) };
                    // def is the foreach variable, so each lambda captures its own entry.
                    // AddColumn ignores a key already selected, so a repeated click only redraws
                    // the list.
                    b.Click += (_, _) => { AddColumn(def.Key); RenderSelected(); };
                    wrap.Children.Add(b);
                }
                catalog.Children.Add(wrap);
            }

            // عمود فارغ
            var blankRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 6, 0, 0) };
            _blankHeader = new TextBox { Watermark = "عنوان عمود فارغ (للتوقيع/ملاحظة يدوية)…", Height = 40, MinHeight = 0, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
            Put(blankRow, 0, _blankHeader);
            var addBlank = new Button { Content = IconText(MaterialIconKind.Plus, "عمود فارغ", Tok("TextSecondary"), 14), Classes = { "secondary" }, FontSize = 12, Height = 40, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 0) };
            // Blank columns bypass AddColumn and its duplicate check, so several blanks with the
            // same title can be added. A title that is empty or only whitespace is ignored; after
            // a successful add the box is cleared.
            addBlank.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(_blankHeader.Text)) { _selected.Add(new SelCol { Key = "blank", Label = _blankHeader.Text.Trim(), IsBlank = true }); _blankHeader.Text = ""; RenderSelected(); } };
            Grid.SetColumn(addBlank, 1); blankRow.Children.Add(addBlank);
            catalog.Children.Add(blankRow);

            var catBorder = new Border { Background = Tok("CardBg"), BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10) };
            // The catalog scrolls inside its card because the columns grid has a fixed height of
            // 230.
            catBorder.Child = new ScrollViewer { Content = catalog };
            Grid.SetColumn(catBorder, 0); cols.Children.Add(catBorder);

            // المختار (مرتّب) مع أسهم
            _selPanel = new StackPanel { Spacing = 4 };
            var selBorder = new Border { Background = Tok("CardBg"), BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10) };
            var selScroll = new ScrollViewer { Content = new StackPanel { Children = { new TextBlock { Text = "الأعمدة المختارة (بالترتيب)", FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary"), Margin = new Thickness(0, 0, 0, 6) }, _selPanel } } };
            selBorder.Child = selScroll;
            Grid.SetColumn(selBorder, 2); cols.Children.Add(selBorder);

            root.Children.Add(cols);

            // عنوان الكشف + الاتجاه + حجم الخط
            _title = new TextBox { Text = "كشف مرن", Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
            _cmbOrient = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
            // Tag holds the landscape flag as a boxed bool; BuildConfig and Generate test it with
            // a bool pattern, and LoadPreset matches it through SelectByTag with Equals.
            _cmbOrient.Items.Add(new ComboBoxItem { Content = "طولي", Tag = false });
            _cmbOrient.Items.Add(new ComboBoxItem { Content = "عرضي", Tag = true });
            _cmbOrient.SelectedIndex = 0;
            _cmbFont = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
            // Items carry text only; the size is parsed back from Content with the invariant
            // culture. Index 2 is 9.5, the same value used as fallback when parsing fails.
            foreach (var s in new[] { "8", "9", "9.5", "10", "11", "12" }) _cmbFont.Items.Add(new ComboBoxItem { Content = s });
            _cmbFont.SelectedIndex = 2;
            var opts = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,10,*,10,*") };
            Put(opts, 0, Field("عنوان الكشف", _title));
            Put(opts, 2, Field("الاتجاه", _cmbOrient));
            Put(opts, 4, Field("حجم الخط", _cmbFont));
            root.Children.Add(opts);

            var checks = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            checks.Children.Add(Ui.LabeledCheck("تظليل الصفوف", true, out _shade));
            checks.Children.Add(Ui.LabeledCheck("حدود الجدول", true, out _bordered));
            checks.Children.Add(Ui.LabeledCheck("صف المجموع", false, out _totals));
            root.Children.Add(checks);

            // قوالب
            _cmbPreset = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
            // Any selection change runs LoadPreset, including the reset to the first item in
            // ReloadPresets; that first item has a null Tag, so LoadPreset returns early and the
            // current columns are kept.
            _cmbPreset.SelectionChanged += (_, _) => LoadPreset();
            _presetName = new TextBox { Watermark = "اسم القالب…", Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
            var saveBtn = new Button { Content = IconText(MaterialIconKind.ContentSave, "حفظ قالب", Tok("TextSecondary"), 15), Classes = { "secondary" }, Height = 44, Padding = new Thickness(12, 0) };
            saveBtn.Click += async (_, _) => await SavePreset();
            var delBtn = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.TrashCanOutline, Width = 16, Height = 16, Foreground = Tok("Danger") }, Classes = { "dangerOutline" }, Height = 44, Padding = new Thickness(12, 0) };
            // Deletes the preset selected in the combo, not one matching the name typed in the
            // name box.
            delBtn.Click += async (_, _) => await DeletePreset();
            var presetRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,Auto,8,Auto") };
            Put(presetRow, 0, Field("قالب محفوظ", _cmbPreset));
            Put(presetRow, 2, Field("اسم القالب", _presetName));
            var saveWrap = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom }; saveWrap.Children.Add(saveBtn);
            Grid.SetColumn(saveWrap, 4); presetRow.Children.Add(saveWrap);
            var delWrap = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom }; delWrap.Children.Add(delBtn);
            Grid.SetColumn(delWrap, 6); presetRow.Children.Add(delWrap);
            root.Children.Add(presetRow);

            // أزرار
            var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
            var cancel = new Button { Content = "إغلاق", Classes = { "secondary" }, Height = 44, Padding = new Thickness(20, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
            cancel.Click += (_, _) => Close();
            var gen = new Button { Classes = { "primary" }, Content = IconText(MaterialIconKind.FileDownloadOutline, "توليد الكشف PDF", Brushes.White, 16), Height = 44, Padding = new Thickness(18, 0) };
            gen.Click += async (_, _) => await Generate();
            btns.Children.Add(cancel);
            btns.Children.Add(gen);
            root.Children.Add(btns);

            // Escape closes the dialog the same way as the close button, so the Closed handler
            // still disposes the overlay.
            KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };
            // The margin leaves space inside the transparent window for the shadow to draw, and
            // ClipToBounds keeps the scrolling content within the card.
            var card = new Border { Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16), BoxShadow = Avalonia.Media.BoxShadows.Parse("0 24 70 -12 #59000000") };
            var scroll = new ScrollViewer { Content = root };
            card.Child = scroll;
            Content = card;
            // The overlay is attached only when Owner is a Window; the returned handle is kept so
            // Closed can remove it.
            Opened += (_, _) => { if (Owner is Window w) _scrim = Modal.AttachScrim(w); };
            Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
            RenderSelected();
            // Started without awaiting so the constructor returns at once; the class, section and
            // preset combos stay empty until their data arrives.
            _ = LoadAsync();
        }

        /// <summary>
        /// Appends a catalog column unless that key is already selected; "blank" is exempt from the
        /// check. An unknown key is still appended, labelled with the key itself. Callers must run
        /// RenderSelected afterwards for the list to show it.
        /// </summary>
        void AddColumn(string key)
        {
            if (key != "blank" && _selected.Any(s => s.Key == key)) return;
            var def = Catalog.FirstOrDefault(c => c.Key == key);
            _selected.Add(new SelCol { Key = key, Label = def?.Label ?? key });
        }

        /// <summary>
        /// Rebuilds every row from _selected instead of updating in place, so each row's handlers
        /// hold the index the row had when drawn; that index stays correct only because every
        /// change redraws. Example with three columns: row 0 has up disabled, row 2 has down
        /// disabled, and down on row 1 swaps items 1 and 2 and redraws.
        /// </summary>
        void RenderSelected()
        {
            _selPanel.Children.Clear();
            if (_selected.Count == 0) { _selPanel.Children.Add(new TextBlock { Text = "لم تُختر أعمدة بعد.", FontSize = 12.5, Foreground = Tok("TextFaint") }); return; }
            for (int i = 0; i < _selected.Count; i++)
            {
                // idx copies the loop counter because a for-loop variable is one shared variable;
                // without the copy every lambda would see the final value of i.
                var idx = i; var s = _selected[i];
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"), Margin = new Thickness(0, 1) };
                // Shows the 1-based position through Ar.Num; blank columns get a suffix so they
                // can be told apart from data columns.
                row.Children.Add(new TextBlock { Text = $"{Ar.Num(i + 1)}. {s.Label}{(s.IsBlank ? " (فارغ)" : "")}", FontSize = 12.5, Foreground = Tok("TextPrimary"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
                var up = MiniIconBtn(MaterialIconKind.ArrowUp, Tok("TextSecondary")); up.IsEnabled = i > 0;
                up.Click += (_, _) => { var t = _selected[idx - 1]; _selected[idx - 1] = _selected[idx]; _selected[idx] = t; RenderSelected(); };
                var dn = MiniIconBtn(MaterialIconKind.ArrowDown, Tok("TextSecondary")); dn.IsEnabled = i < _selected.Count - 1;
                dn.Click += (_, _) => { var t = _selected[idx + 1]; _selected[idx + 1] = _selected[idx]; _selected[idx] = t; RenderSelected(); };
                var rm = MiniIconBtn(MaterialIconKind.Close, Tok("Danger"));
                rm.Click += (_, _) => { _selected.RemoveAt(idx); RenderSelected(); };
                Grid.SetColumn(up, 1); Grid.SetColumn(dn, 2); Grid.SetColumn(rm, 3);
                row.Children.Add(up); row.Children.Add(dn); row.Children.Add(rm);
                _selPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Ensures a login, then fetches the classes of the current stage and the sections. Each
        /// combo starts with an all item whose Tag is null, meaning no filter, and the presets are
        /// loaded last.
        /// </summary>
        async Task LoadAsync()
        {
            await ApiClient.Instance.EnsureLoginAsync();
            var stageId = ApiClient.Instance.CurrentStageId;
            var classes = await ApiClient.Instance.GetClassesAsync(stageId);
            var sections = await ApiClient.Instance.GetSectionsAsync();
            // Casting to int? before boxing stores either null or a boxed int, which the as int?
            // reads in Generate turn back into a nullable id.
            _cmbClass.Items.Add(new ComboBoxItem { Content = "كل الصفوف", Tag = (int?)null });
            foreach (var c in classes) _cmbClass.Items.Add(new ComboBoxItem { Content = c.Name, Tag = (int?)c.Id });
            _cmbClass.SelectedIndex = 0;
            _cmbSection.Items.Add(new ComboBoxItem { Content = "كل الفصول", Tag = (int?)null });
            foreach (var s in sections) _cmbSection.Items.Add(new ComboBoxItem { Content = s.Name, Tag = (int?)s.Id });
            _cmbSection.SelectedIndex = 0;
            await ReloadPresets();
        }

        /// <summary>
        /// Replaces _presets and rebuilds the combo from scratch, ending on the none item; after a
        /// save or delete no preset is selected and the dialog keeps its current columns.
        /// </summary>
        async Task ReloadPresets()
        {
            _presets = await ApiClient.Instance.GetReportPresetsAsync();
            // Clearing and resetting can raise SelectionChanged; LoadPreset returns on a null Tag,
            // so the columns are not touched here.
            _cmbPreset.Items.Clear();
            _cmbPreset.Items.Add(new ComboBoxItem { Content = "— بدون —", Tag = (int?)null });
            foreach (var p in _presets) _cmbPreset.Items.Add(new ComboBoxItem { Content = p.Name, Tag = (int?)p.Id });
            _cmbPreset.SelectedIndex = 0;
        }

        /// <summary>
        /// Applies a chosen preset: columns, target, orientation, the three checkboxes, font size
        /// and preset name. A Config that fails to deserialise throws before _selected is cleared,
        /// and the catch then leaves the dialog as it was.
        /// </summary>
        void LoadPreset()
        {
            var id = (_cmbPreset.SelectedItem as ComboBoxItem)?.Tag as int?; if (id == null) return;
            var p = _presets.FirstOrDefault(x => x.Id == id); if (p == null) return;
            try
            {
                // A null result, as from a Config holding the JSON literal null, returns before
                // anything is changed.
                var cfg = JsonSerializer.Deserialize<PresetConfig>(p.Config); if (cfg == null) return;
                _selected.Clear();
                foreach (var c in cfg.Columns)
                {
                    var def = Catalog.FirstOrDefault(d => d.Key == c.Key);
                    // Blank columns take their stored title, or a default title when Label is
                    // null; catalog columns take the current catalog label, or the key for an
                    // unknown key. AddColumn is bypassed, so duplicates stored in the preset are
                    // kept.
                    _selected.Add(new SelCol { Key = c.Key, Label = c.Key == "blank" ? (c.Label ?? "فارغ") : (def?.Label ?? c.Key), IsBlank = c.Key == "blank" });
                }
                RenderSelected();
                if (cfg.Target == "teachers") _rbTeachers.IsChecked = true; else _rbStudents.IsChecked = true;
                SelectByTag(_cmbOrient, cfg.Landscape);
                _shade.IsChecked = cfg.Shade; _bordered.IsChecked = cfg.Bordered; _totals.IsChecked = cfg.Totals;
                // Matched by text: 9.5 formats as "9.5" with the invariant culture and selects
                // index 2. A size with no matching item, such as 13, leaves the combo on its
                // previous choice.
                SelectByContent(_cmbFont, cfg.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
                _presetName.Text = p.Name;
            }
            catch { }
        }

        /// <summary>
        /// Captures the current choices as PresetConfig JSON; only blank columns keep a Label,
        /// matching what LoadPreset expects when reading it back.
        /// </summary>
        string BuildConfig()
        {
            var cfg = new PresetConfig
            {
                Columns = _selected.Select(c => new ColItem { Key = c.Key, Label = c.IsBlank ? c.Label : null }).ToList(),
                Target = _rbTeachers.IsChecked == true ? "teachers" : "students",
                Landscape = (_cmbOrient.SelectedItem as ComboBoxItem)?.Tag is bool v && v,
                Shade = _shade.IsChecked == true,
                Bordered = _bordered.IsChecked == true,
                Totals = _totals.IsChecked == true,
                FontSize = double.TryParse((_cmbFont.SelectedItem as ComboBoxItem)?.Content?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 9.5,
            };
            return JsonSerializer.Serialize(cfg);
        }

        /// <summary>
        /// Requires a non-blank name and at least one column before posting. On success it reloads
        /// the list, which resets the combo to the none item, then confirms.
        /// </summary>
        async Task SavePreset()
        {
            var name = _presetName.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name)) { await Info("تنبيه", "يرجى إدخال اسم القالب."); return; }
            if (_selected.Count == 0) { await Info("تنبيه", "اختر عموداً واحداً على الأقل."); return; }
            var ok = await ApiClient.Instance.SaveReportPresetAsync(name, BuildConfig());
            // A non-success status shows an error and leaves the preset list as it was.
            if (!ok.IsSuccessStatusCode) { await Info("تعذّر", "تعذّر حفظ القالب."); return; }
            await ReloadPresets();
            await Info("تم ✓", "تم حفظ القالب.");
        }

        /// <summary>
        /// Needs a saved preset selected; the none item has a null Tag and only triggers the
        /// warning.
        /// </summary>
        async Task DeletePreset()
        {
            var id = (_cmbPreset.SelectedItem as ComboBoxItem)?.Tag as int?;
            if (id == null) { await Info("تنبيه", "اختر قالباً محفوظاً لحذفه."); return; }
            var ok = await ApiClient.Instance.DeleteReportPresetAsync(id.Value);
            if (!ok.IsSuccessStatusCode) { await Info("تعذّر", "تعذّر حذف القالب."); return; }
            await ReloadPresets();
        }

        /// <summary>
        /// Posts the columns, filters, date range and print options to the flexible report endpoint
        /// and expects PDF bytes back; a null result is reported as a failure to create the report
        /// or reach the server.
        /// </summary>
        async Task Generate()
        {
            // Generation needs at least one column; nothing is posted otherwise.
            if (_selected.Count == 0) { await Info("تنبيه", "اختر عموداً واحداً على الأقل."); return; }
            var payload = new
            {
                title = _title.Text?.Trim(),
                target = _rbTeachers.IsChecked == true ? "teachers" : "students",
                columns = _selected.Select(s => new { key = s.Key, label = s.IsBlank ? s.Label : null }).ToList(),
                stageId = ApiClient.Instance.CurrentStageId,
                classId = (_cmbClass.SelectedItem as ComboBoxItem)?.Tag as int?,
                sectionId = (_cmbSection.SelectedItem as ComboBoxItem)?.Tag as int?,
                q = _name.Text?.Trim(),
                status = (_cmbStatus.SelectedItem as ComboBoxItem)?.Tag as string,
                from = _range.From,
                to = _range.To,
                landscape = (_cmbOrient.SelectedItem as ComboBoxItem)?.Tag is bool o && o,
                shade = _shade.IsChecked == true,
                bordered = _bordered.IsChecked == true,
                totals = _totals.IsChecked == true,
                fontSize = double.TryParse((_cmbFont.SelectedItem as ComboBoxItem)?.Content?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var fs) ? fs : 9.5,
            };
            var bytes = await ApiClient.Instance.PostReportAsync("api/reports/flexible", payload);
            if (bytes == null) { await Info("تعذّر", "تعذّر إنشاء الكشف. تأكد من الاتصال بالخادم."); return; }
            // The file name is fixed, so each generation overwrites the previous file in the temp
            // folder. If the write throws, the user is told the file could not be saved; if only
            // the viewer launch throws, the user sees the fallback message instead.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "flexible-report.pdf");
            try { await System.IO.File.WriteAllBytesAsync(path, bytes); }
            catch { await Info("تعذّر", "تعذّر حفظ الكشف. قد يكون الملف السابق مفتوحاً في برنامج آخر."); return; }
            try
            {
                var top = TopLevel.GetTopLevel(this);
                // new Uri on an absolute local path yields a file URI; when the dialog has no top
                // level the launch is skipped without a message.
                if (top != null) await top.Launcher.LaunchUriAsync(new Uri(path));
            }
            catch { await Info("تم الحفظ", "تم حفظ الكشف في مجلد المؤقتات."); }
        }

        /// <summary>
        /// Builds a Hijri year, month and day picker; each combo starts with a dash placeholder at
        /// index 0. Years span nine values starting seven before the current Hijri year, so for
        /// 1446 that is 1439 through 1447; days always run to 30 whatever the month.
        /// </summary>
        Control DatePicker(out ComboBox y, out ComboBox m, out ComboBox d)
        {
            int hy = _hijri.GetYear(DateTime.Today);
            d = OptCombo(Enumerable.Range(1, 30).Select(i => i.ToString("00"))); m = OptCombo(Enumerable.Range(1, 12).Select(i => i.ToString("00"))); y = OptCombo(Enumerable.Range(hy - 7, 9).Select(i => i.ToString()));
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,4,Auto,4,Auto") };
            Grid.SetColumn(y, 0); Grid.SetColumn(m, 2); Grid.SetColumn(d, 4);
            g.Children.Add(y); g.Children.Add(m); g.Children.Add(d); return g;
        }
        /// <summary>
        /// Returns null when any combo still shows the placeholder at index 0, or when the
        /// combination is not a valid Umm al-Qura date, e.g. day 30 in a 29-day month, because
        /// ToDateTime then throws and the catch turns that into null.
        /// </summary>
        DateTime? PickedDate(ComboBox y, ComboBox m, ComboBox d)
        {
            if (y.SelectedIndex <= 0 || m.SelectedIndex <= 0 || d.SelectedIndex <= 0) return null;
            try { return _hijri.ToDateTime(int.Parse((string?)((ComboBoxItem)y.SelectedItem!).Content!), int.Parse((string?)((ComboBoxItem)m.SelectedItem!).Content!), int.Parse((string?)((ComboBoxItem)d.SelectedItem!).Content!), 0, 0, 0, 0); }
            catch { return null; }
        }
        /// <summary>
        /// The placeholder is added first, so index 0 always means nothing chosen and real items
        /// start at index 1.
        /// </summary>
        static ComboBox OptCombo(IEnumerable<string> items) { var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, MinWidth = 56, Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center }; c.Items.Add(new ComboBoxItem { Content = "—" }); foreach (var i in items) c.Items.Add(new ComboBoxItem { Content = i }); c.SelectedIndex = 0; return c; }

        static Button MiniBtn(string t) => new Button { Content = t, FontSize = 11, Padding = new Thickness(6, 2), Margin = new Thickness(3, 0, 0, 0), CornerRadius = new CornerRadius(8), Background = Tok("CardBg"), BorderBrush = Tok("InputBorder"), BorderThickness = new Thickness(1) };
        /// <summary>
        /// Small icon button used for the up, down and remove controls of each selected row.
        /// </summary>
        static Button MiniIconBtn(MaterialIconKind kind, IBrush fg) => new Button { Content = new MaterialIcon { Kind = kind, Width = 14, Height = 14, Foreground = fg }, Padding = new Thickness(6, 3), Margin = new Thickness(3, 0, 0, 0), CornerRadius = new CornerRadius(8), Background = Tok("CardBg"), BorderBrush = Tok("InputBorder"), BorderThickness = new Thickness(1) };
        /// <summary>
        /// Looks the key up in application resources; a missing key or a value that is not a brush
        /// falls back to gray, so callers always receive a brush.
        /// </summary>
        static IBrush Tok(string k) => Avalonia.Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;
        static Control IconText(MaterialIconKind kind, string text, IBrush fg, double size = 16)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            p.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
            p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            return p;
        }
        /// <summary>
        /// Sets the grid column before adding the control; the grid must already define that column
        /// index.
        /// </summary>
        static void Put(Grid g, int col, Control c) { Grid.SetColumn(c, col); g.Children.Add(c); }
        /// <summary>
        /// Stacks a caption above a control; the returned panel, not the control, is what gets
        /// placed in a grid.
        /// </summary>
        static Control Field(string label, Control control)
        {
            var s = new StackPanel { Spacing = 4 };
            s.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
            s.Children.Add(control);
            return s;
        }
        /// <summary>
        /// Compares Content as a string; the first match is selected, and with no match the current
        /// selection stays.
        /// </summary>
        static void SelectByContent(ComboBox c, string val) { foreach (var o in c.Items) if (o is ComboBoxItem it && (string?)it.Content == val) { c.SelectedItem = it; return; } }
        /// <summary>
        /// Uses Equals on boxed values, so a bool tag matches a bool argument by value rather than
        /// by reference.
        /// </summary>
        static void SelectByTag(ComboBox c, object tag) { foreach (var o in c.Items) if (o is ComboBoxItem it && Equals(it.Tag, tag)) { c.SelectedItem = it; return; } }
        /// <summary>
        /// Shows a ConfirmDialog modally over this dialog's window and completes when it closes; if
        /// no window is found it completes at once without showing anything.
        /// </summary>
        Task Info(string t, string m)
        {
            var w = TopLevel.GetTopLevel(this) as Window;
            return w == null ? Task.CompletedTask : new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(w);
        }
    }
}
