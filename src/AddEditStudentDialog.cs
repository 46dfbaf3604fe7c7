/*
 * Add-or-edit form for a student. The constructor wires up the named controls and starts loading
 * the class and section lists from the server in the background. When a name is passed, it fills
 * the fields for editing. The V-prefixed properties expose the entered values for a caller to
 * read. Save runs Validate, which marks each bad field inline and focuses the first one, and it
 * closes with true only when every check passes. The add buttons prompt for a name in a child
 * dialog, create the item on the server, reload that list and select the new entry.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MidaLix.Services;
using Avalonia.Markup.Xaml;

namespace MidaLix.Views
{
    public partial class AddEditStudentDialog : Window, IDialogVeil
    {
        /// <summary>
        /// Each control is looked up by its XAML name in the constructor and marked non-null with
        /// "!", so a renamed control shows up as a null field on first use.
        /// </summary>
        private readonly TextBox _name, _nationalId, _mobile, _mobile2, _academic, _notes;
        private readonly TextBlock _errName, _errNationalId, _errMobile, _errMobile2;
        private readonly ComboBox _cmbClass, _cmbSection;
        // The student's stored class and section, read until the server lists fill their boxes.
        private int? _storedClassId, _storedSectionId;

        // Veil laid over this form while a child dialog is open.
        Border? IDialogVeil.DialogVeil => this.FindControl<Border>("FormVeil");

        /// <summary>
        /// Forwards only nulls, so name is null, the form stays in add mode and nationality keeps
        /// its default.
        /// </summary>
        public AddEditStudentDialog()
            : this(null, null, null, null, null, null, null, null) { }

        /// <summary>
        /// A non-null name selects edit mode, and the text values are applied only then. classId
        /// and sectionId are used in both modes, because they go to the background list load.
        /// </summary>
        public AddEditStudentDialog(string? name, string? no = null, string? nationalId = null, string? mobile = null,
                                    int? classId = null, int? sectionId = null, string? mobile2 = null, string? notes = null, string? nationality = null)
        {
            InitializeComponent();

            // Asks for a transparent window background before the size limits are applied.
            this.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            Ui.ConstrainToScreen(this, 0.94, 0.96);

            _name       = this.FindControl<TextBox>("TxtName")!;
            _nationalId = this.FindControl<TextBox>("TxtNationalId")!;
            _mobile     = this.FindControl<TextBox>("TxtMobile")!;
            _mobile2    = this.FindControl<TextBox>("TxtMobile2")!;
            _academic   = this.FindControl<TextBox>("TxtAcademic")!;
            _notes      = this.FindControl<TextBox>("TxtNotes")!;
            _errName       = this.FindControl<TextBlock>("ErrName")!;
            _errNationalId = this.FindControl<TextBlock>("ErrNationalId")!;
            _errMobile     = this.FindControl<TextBlock>("ErrMobile")!;
            _errMobile2    = this.FindControl<TextBlock>("ErrMobile2")!;
            _cmbClass   = this.FindControl<ComboBox>("CmbClass")!;
            _cmbSection = this.FindControl<ComboBox>("CmbSection")!;

            // Not awaited, because a constructor cannot await. Until the server lists arrive, the
            // combo boxes show their XAML items, which carry no Tag, so VClassId and VSectionId
            // read the stored ids. The classId and sectionId to preselect are handed over here,
            // before any edit values are set.
            _storedClassId = classId; _storedSectionId = sectionId;
            _ = LoadRefDataAsync(classId, sectionId);

            if (name != null)
            {
                Title = "تعديل بيانات طالب";
                // Null values become empty strings, so the V-prefixed properties never return the
                // XAML's initial text for fields that were passed as null.
                _name.Text = name; _nationalId.Text = nationalId ?? ""; _mobile.Text = mobile ?? ""; _mobile2.Text = mobile2 ?? "";
                _academic.Text = no ?? ""; _notes.Text = notes ?? "";
                var nat = this.FindControl<ComboBox>("CmbNationality")!;
                // Matches nationality against each item's content string exactly. When nothing
                // matches, the current selection is kept.
                nat.SelectedItem = nat.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Content as string == nationality) ?? nat.SelectedItem;
                this.FindControl<TextBlock>("HeaderTitle")!.Text = "تعديل بيانات الطالب";
            }

            // Clear an inline error when the user edits that field.
            _name.TextChanged       += (_, _) => ClearError(_name, _errName);
            _nationalId.TextChanged += (_, _) => ClearError(_nationalId, _errNationalId);
            _mobile.TextChanged     += (_, _) => ClearError(_mobile, _errMobile);
            _mobile2.TextChanged    += (_, _) => ClearError(_mobile2, _errMobile2);

            // Escape closes with false, the same result as Cancel, so the caller cannot tell the
            // two apart.
            KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(false); };
            // Runs on Opened so the header text already holds its edit-mode value. It falls back
            // to Title, then to a dash.
            Opened  += (_, _) => FeedbackButton.InjectHeaderIcon(this, this.FindControl<TextBlock>("HeaderTitle")?.Text ?? Title ?? "—");
        }

        // Entered values, trimmed
        public string VName       => _name.Text?.Trim() ?? "";
        public string VNationalId => _nationalId.Text?.Trim() ?? "";
        public string VMobile     => _mobile.Text?.Trim() ?? "";
        public string VMobile2    => _mobile2.Text?.Trim() ?? "";
        public string VAcademic   => _academic.Text?.Trim() ?? "";
        /// <summary>
        /// Uses the selected item's content text, or an empty string when nothing is selected.
        /// </summary>
        public string VNationality => (this.FindControl<ComboBox>("CmbNationality")?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
        /// <summary>
        /// Reads TxtNotes by name on each access. This is the same control as _notes.
        /// </summary>
        public string VNotes      => this.FindControl<TextBox>("TxtNotes")?.Text?.Trim() ?? "";
        /// <summary>
        /// The "none" entry yields null; the XAML placeholders yield the stored id.
        /// </summary>
        public int? VClassId      => (_cmbClass.SelectedItem as ComboBoxItem)?.Tag as int? ?? _storedClassId;
        /// <summary>
        /// Example: after the lists load and "none" is selected, Tag is null, and _storedSectionId
        /// has been cleared, so the result is null. Before they load, a placeholder with no Tag
        /// falls through to the stored id.
        /// </summary>
        public int? VSectionId    => (_cmbSection.SelectedItem as ComboBoxItem)?.Tag as int? ?? _storedSectionId;

        /// <summary>
        /// Logs in first, then fetches both lists before touching either box, so both boxes are
        /// filled together or not at all.
        /// </summary>
        private async Task LoadRefDataAsync(int? classId, int? sectionId)
        {
            await ApiClient.Instance.EnsureLoginAsync();
            var classes  = await ApiClient.Instance.GetClassesAsync(null);
            var sections = await ApiClient.Instance.GetSectionsAsync(null);
            // A failed request comes back as an empty list: the boxes then keep their placeholders
            // and the stored class and section are kept rather than read as none.
            if (classes.Count == 0 && classId != null || sections.Count == 0 && sectionId != null) return;
            // If classId is set and the class list is empty, the method has already returned. If
            // classId is null, an empty list leaves just the "none" entry.
            Fill(_cmbClass,   classes.Select(c => (c.Id, c.Name)), classId);
            Fill(_cmbSection, sections.Select(s => (s.Id, s.Name)), sectionId);
            // Cleared only after both boxes hold server items, so from here on "none" reads as
            // null instead of the stored id.
            _storedClassId = _storedSectionId = null;
        }

        /// <summary>
        /// Rebuilds the box with "none" at index 0. sel stays 0 when selectedId is null or not in
        /// the list. Example: items (7,"A"),(9,"B") with selectedId 9 gives index 2.
        /// </summary>
        private static void Fill(ComboBox cmb, System.Collections.Generic.IEnumerable<(int Id, string Name)> items, int? selectedId)
        {
            cmb.Items.Clear();
            cmb.Items.Add(new ComboBoxItem { Content = "— بدون —", Tag = (int?)null });
            int sel = 0, i = 1;
            foreach (var (id, name) in items)
            {
                cmb.Items.Add(new ComboBoxItem { Content = name, Tag = id });
                if (selectedId == id) sel = i;
                i++;
            }
            cmb.SelectedIndex = sel;
        }

        /// <summary>
        /// An invalid form stays open with its inline errors shown.
        /// </summary>
        private void OnSave(object? sender, RoutedEventArgs e)   { if (Validate()) Close(true); }
        private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

        /// <summary>
        /// The finally block hides the veil even when the child dialog throws, so the form is never
        /// left dimmed.
        /// </summary>
        private async Task<string?> PromptAsync(string title, string label, string placeholder)
        {
            // Dim this form behind the child prompt while it is open.
            var veil = this.FindControl<Border>("FormVeil");
            if (veil != null) veil.IsVisible = true;
            try { return await new InputDialog(title, label, "", placeholder).ShowDialog<string?>(this); }
            finally { if (veil != null) veil.IsVisible = false; }
        }

        /// <summary>
        /// On a blank name or a failed create, the handler returns without any message. The class
        /// is created under the client's current stage id.
        /// </summary>
        private async void OnAddClass(object? sender, RoutedEventArgs e)
        {
            var name = await PromptAsync("صف جديد", "اسم الصف", "مثال: الأول الابتدائي");
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            var r = await ApiClient.Instance.CreateClassAsync(name, ApiClient.Instance.CurrentStageId);
            if (!r.IsSuccessStatusCode) return;
            var classes = await ApiClient.Instance.GetClassesAsync(null);
            // Selects the new class by its exact trimmed name, taking the first match. If the name
            // is not found, "none" is selected.
            Fill(_cmbClass, classes.Select(c => (c.Id, c.Name)), classes.FirstOrDefault(c => c.Name == name)?.Id);
            // The box now holds server items, so the stored id must no longer be read through the
            // "none" entry.
            _storedClassId = null;
        }

        private async void OnAddSection(object? sender, RoutedEventArgs e)
        {
            var name = await PromptAsync("فصل جديد", "اسم الفصل", "مثال: أ");
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // Unlike classes, sections are created with null as the second argument.
            var r = await ApiClient.Instance.CreateSectionAsync(name, null);
            if (!r.IsSuccessStatusCode) return;
            var sections = await ApiClient.Instance.GetSectionsAsync(null);
            Fill(_cmbSection, sections.Select(s => (s.Id, s.Name)), sections.FirstOrDefault(s => s.Name == name)?.Id);
            _storedSectionId = null;
        }

        /// <summary>Runs validation on the current (already-filled) dialog without saving or closing.</summary>
        public void ShowValidationDemo() => Validate();

        // ---------- Inline validation ----------
        private bool Validate()
        {
            // Clears every field first so that errors from an earlier run do not stay on fields
            // that are now valid.
            ClearError(_name, _errName); ClearError(_nationalId, _errNationalId);
            ClearError(_mobile, _errMobile); ClearError(_mobile2, _errMobile2);

            // Each failing check assigns with ??=, so this keeps the first failing field in form
            // order, which is the one that gets focus.
            TextBox? firstBad = null;

            // Counts the trimmed length: "  ab " is 2 characters and fails.
            if (string.IsNullOrWhiteSpace(_name.Text) || _name.Text.Trim().Length < 3)
            {
                SetError(_name, _errName, "يرجى إدخال اسم الطالب (٣ أحرف على الأقل).");
                firstBad ??= _name;
            }

            // Checks run on the NormalizeDigits result, not the raw text. It must be exactly 10
            // characters, each passing char.IsDigit.
            var nid = NormalizeDigits(_nationalId.Text);
            if (string.IsNullOrEmpty(nid))
            {
                SetError(_nationalId, _errNationalId, "رقم الهوية مطلوب.");
                firstBad ??= _nationalId;
            }
            else if (nid.Length != 10 || !nid.All(char.IsDigit))
            {
                SetError(_nationalId, _errNationalId, "رقم الهوية يجب أن يكون ١٠ أرقام.");
                firstBad ??= _nationalId;
            }

            var m = NormalizeDigits(_mobile.Text);
            if (string.IsNullOrEmpty(m))
            {
                SetError(_mobile, _errMobile, "رقم الجوال مطلوب.");
                firstBad ??= _mobile;
            }
            else if (m.Length != 10 || !m.StartsWith("05"))
            {
                SetError(_mobile, _errMobile, "رقم الجوال يجب أن يبدأ بـ 05 ويكون ١٠ أرقام.");
                firstBad ??= _mobile;
            }

            var m2 = NormalizeDigits(_mobile2.Text);
            // The second mobile is optional: empty passes, and anything else follows the first
            // mobile's rule.
            if (!string.IsNullOrEmpty(m2) && (m2.Length != 10 || !m2.StartsWith("05")))
            {
                SetError(_mobile2, _errMobile2, "الجوال الآخر يجب أن يبدأ بـ 05 ويكون ١٠ أرقام.");
                firstBad ??= _mobile2;
            }

            // A focus failure is caught so the result is still returned.
            try { firstBad?.Focus(); } catch { }
            // True only when no check set firstBad.
            return firstBad == null;
        }

        private static void SetError(TextBox tb, TextBlock err, string message)
        {
            err.Text = message; err.IsVisible = true;
            // The Contains check keeps "invalid" from being added twice when validation runs
            // repeatedly.
            if (!tb.Classes.Contains("invalid")) tb.Classes.Add("invalid");
        }

        private static void ClearError(TextBox tb, TextBlock err)
        {
            // Hides the message but leaves its text, which the next SetError overwrites.
            err.IsVisible = false;
            if (tb.Classes.Contains("invalid")) tb.Classes.Remove("invalid");
        }

        private static string NormalizeDigits(string? input) => Ar.Digits(input);
    }
}
