/*
 * Shows the loaded forms as a filterable list of cards and wires each card's buttons to dialogs
 * and API calls. The constructor builds the fixed layout first, then starts LoadAsync, which logs
 * in, fetches every summary into _all and calls Render. Render rebuilds the cards from _all under
 * the current _filter, so chip clicks only re-render, while saving, sending or deleting a form
 * calls LoadAsync to refetch from the server. Dialogs need a hosting Window; when none is found,
 * these actions return without doing anything.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

public class FormsListView : UserControl
{
    /// <summary>
    /// Holds the cards; Build creates it, and every Render clears and refills it.
    /// </summary>
    private StackPanel _rows = null!;
    /// <summary>
    /// Render sets this to the count of all loaded forms, whatever filter is selected.
    /// </summary>
    private TextBlock _sub = null!;
    /// <summary>
    /// Replaced whole by each LoadAsync; read by Render and by the SendAfter lookup in OpenBuilder.
    /// </summary>
    private List<FormSummaryDto> _all = new();
    /// <summary>
    /// "all" shows every form; any other key keeps only forms whose Status equals it exactly.
    /// </summary>
    private string _filter = "all";

    public FormsListView()
    {
        // Build has to run before Render, because Render writes into _rows and _sub; LoadAsync is
        // not awaited, so the list stays empty until the fetch finishes.
        Content = Build();
        _ = LoadAsync();
    }

    private Control Build()
    {
        var page = new DockPanel { Margin = new Thickness(26, 22) };

        // Three columns: the title block on the left, a star column as a spacer, and the add
        // button on the right.
        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 14),
        };
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock { Text = "النماذج الإلكترونية", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
        _sub = new TextBlock { Text = "", FontSize = 13.5, Foreground = Res("TextMuted"), Margin = new Thickness(0, 4, 0, 0) };
        left.Children.Add(_sub);
        Grid.SetColumn(left, 0);
        head.Children.Add(left);
        var addBtn = new Button { Classes = { "primary" }, Content = IconLabel(MaterialIconKind.Plus, "إضافة نموذج", Brushes.White), Height = 40, VerticalAlignment = VerticalAlignment.Center };
        // A null id opens the builder for a new form rather than loading an existing one.
        addBtn.Click += async (_, _) => await OpenBuilder(null);
        Grid.SetColumn(addBtn, 2);
        head.Children.Add(addBtn);
        DockPanel.SetDock(head, Dock.Top);
        page.Children.Add(head);

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 12) };
        // The keys match the Status values the server returns, which lets Render compare them
        // directly.
        foreach (var (key, label) in new[] { ("all", "الكل"), ("active", "نشط"), ("draft", "مسودة"), ("closed", "مغلق") })
        {
            var b = new Button { Content = label, Tag = key, Padding = new Thickness(14, 6), FontSize = 12 };
            // Only the chip matching the starting _filter ("all") begins highlighted.
            ApplyChip(b, key == _filter);
            b.Click += (_, _) =>
            {
                _filter = key;
                // Every chip is restyled, not only the clicked one, so exactly one stays
                // highlighted; each match goes through the Tag set above.
                foreach (var c in chips.Children.OfType<Button>()) ApplyChip(c, (c.Tag as string) == _filter);
                Render();
            };
            chips.Children.Add(b);
        }
        DockPanel.SetDock(chips, Dock.Top);
        page.Children.Add(chips);

        _rows = new StackPanel { Spacing = 10 };
        // As the last child with nothing docked, the ScrollViewer fills the remaining space, so
        // only the cards scroll while the header and chips stay put.
        page.Children.Add(new ScrollViewer { Content = _rows });
        return page;
    }

    /// <summary>
    /// Every visual property is set in both states, so one call can switch a chip on or off.
    /// </summary>
    private static void ApplyChip(Button b, bool on)
    {
        b.CornerRadius = new CornerRadius(8);
        b.Background = on ? Res("BrandTint") : Res("CardBg");
        b.Foreground = on ? Res("BrandPrimary") : Res("TextSecondary");
        b.FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal;
        b.BorderBrush = on ? Res("BrandTintBorderStrong") : Res("InputBorder");
        b.BorderThickness = new Thickness(1);
    }

    private async Task LoadAsync()
    {
        // Login is ensured before the fetch; the summaries then replace _all before rendering.
        await ApiClient.Instance.EnsureLoginAsync();
        _all = await ApiClient.Instance.GetFormsAsync();
        Render();
    }

    private void Render()
    {
        // Clearing first stops repeated renders from stacking duplicate cards.
        _rows.Children.Clear();
        _sub.Text = "عرض • " + Ar.Num(_all.Count) + " نماذج";
        // For "all", _all is used as is; any other key builds a new filtered list.
        var list = _filter == "all" ? _all : _all.Where(f => f.Status == _filter).ToList();
        // The empty state also appears when forms exist but none has the selected status.
        if (list.Count == 0)
        {
            _rows.Children.Add(new Border
            {
                Background = Res("CardBg"),
                BorderBrush = Res("CardBorder"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 40),
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 12,
                    Margin = new Thickness(0, 50),
                    Children =
                    {
                        new Border
                        {
                            Width = 64, Height = 64, CornerRadius = new CornerRadius(16),
                            Background = Res("BrandTint"), HorizontalAlignment = HorizontalAlignment.Center,
                            Child = new MaterialIcon { Kind = MaterialIconKind.ClipboardTextOutline, Width = 30, Height = 30, Foreground = Res("BrandPrimary"),
                                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                        },
                        new TextBlock { Text = "لا توجد نماذج بعد", FontSize = 15, FontWeight = FontWeight.Bold, Foreground = Res("TextSecondary"), HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = "اضغط «إضافة نموذج» للبدء.", FontSize = 13, Foreground = Res("TextMuted"), HorizontalAlignment = HorizontalAlignment.Center },
                    },
                },
            });
            return;
        }
        foreach (var f in list) _rows.Children.Add(Card(f));
    }

    private Control Card(FormSummaryDto f)
    {
        var card = new Border
        {
            Background = Res("CardBg"),
            BorderBrush = Res("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 14),
        };
        // Columns are the icon, the stretching title text, the status chip, a fixed 150-wide
        // results cell, and the actions.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,150,Auto"), VerticalAlignment = VerticalAlignment.Center };

        var ic = new Border
        {
            Width = 38, Height = 38, CornerRadius = new CornerRadius(8), Background = Res("BrandTint"), VerticalAlignment = VerticalAlignment.Center,
            Child = new MaterialIcon { Kind = MaterialIconKind.ClipboardTextOutline, Width = 20, Height = 20, Foreground = Res("BrandPrimary"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        Grid.SetColumn(ic, 0);
        g.Children.Add(ic);

        var text = new StackPanel { Margin = new Thickness(12, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = f.Title, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Res("TextPrimary"), TextWrapping = TextWrapping.Wrap, MaxLines = 1, TextTrimming = TextTrimming.None });
        // Drafts show no date; other forms show a verb from StatusVerb, the Hijri date of
        // CreatedAt in local time, and the field count.
        var meta = f.Status == "draft"
            ? "لم تُرسل بعد • " + Ar.Num(f.FieldCount) + " حقول"
            : StatusVerb(f) + " " + Ui.HijriDate(f.CreatedAt.ToLocalTime()) + " • " + Ar.Num(f.FieldCount) + " حقول";
        text.Children.Add(new TextBlock { Text = meta, FontSize = 11, Foreground = Res("TextFaint") });
        Grid.SetColumn(text, 1);
        g.Children.Add(text);

        // StatusStyle returns colour strings, which Brush.Parse turns into brushes for the chip.
        var (bg, fg, label) = StatusStyle(f.Status);
        var chip = new Border { Background = Brush.Parse(bg), CornerRadius = new CornerRadius(5), Padding = new Thickness(10, 3), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse(fg) } };
        Grid.SetColumn(chip, 2);
        g.Children.Add(chip);

        var resCell = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
        if (f.Status == "draft")
        {
            resCell.Children.Add(new TextBlock { Text = "—", Foreground = Res("TextFaint"), HorizontalAlignment = HorizontalAlignment.Center });
        }
        else
        {
            // A SentCount of zero gives 0 instead of dividing by zero; 19 responses out of 20 sent
            // gives 0.95.
            var pct = f.SentCount > 0 ? (double)f.ResponseCount / f.SentCount : 0;
            var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            top.Children.Add(new TextBlock { Text = "الردود", FontSize = 11, Foreground = Res("TextFaint") });
            var cnt = new TextBlock { Text = Ar.Num(f.ResponseCount) + " / " + Ar.Num(f.SentCount), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Res("TextSecondary") };
            Grid.SetColumn(cnt, 2);
            top.Children.Add(cnt);
            resCell.Children.Add(top);
            var track = new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = Res("RowDivider"), Margin = new Thickness(0, 4, 0, 0), ClipToBounds = true };
            // The bar uses the success brush from 0.95 upward. Its width is 126 times pct, at
            // least 2: for example, 0.95 gives 119.7 and 0 gives 2, so a sliver always shows.
            var fill = new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = pct >= 0.95 ? Res("Success") : Res("BrandPrimary"), HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(2, 126 * pct) };
            track.Child = fill;
            resCell.Children.Add(track);
        }
        Grid.SetColumn(resCell, 3);
        g.Children.Add(resCell);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // Drafts get only Send; other forms get Results, and active ones also get Remind; every
        // card gets edit and delete.
        if (f.Status == "draft")
        {
            var send = new Button { Classes = { "primary" }, Content = "إرسال", Height = 36 };
            send.Click += async (_, _) => await SendForm(f);
            actions.Children.Add(send);
        }
        else
        {
            var res = new Button { Classes = { "primary" }, Content = "النتائج", Height = 36 };
            res.Click += async (_, _) => await OpenResults(f);
            actions.Children.Add(res);
            if (f.Status == "active")
            {
                var rem = new Button { Content = "تذكير", Classes = { "secondary" }, Height = 36 };
                rem.Click += async (_, _) => await Remind(f);
                actions.Children.Add(rem);
            }
        }
        var edit = MiniIcon(MaterialIconKind.Pencil, Res("TextSecondary"));
        edit.Click += async (_, _) => await OpenBuilder(f.Id);
        var del = MiniIcon(MaterialIconKind.TrashCanOutline, Res("Danger"));
        // Deleting asks first, then calls the API and refetches the whole list so the card
        // disappears.
        del.Click += async (_, _) =>
        {
            if (!await Confirm("حذف النموذج «" + f.Title + "»؟")) return;
            await ApiClient.Instance.DeleteFormAsync(f.Id);
            await LoadAsync();
        };
        actions.Children.Add(edit);
        actions.Children.Add(del);
        Grid.SetColumn(actions, 4);
        g.Children.Add(actions);

        card.Child = g;
        return card;
    }

    private async Task OpenBuilder(int? id)
    {
        // The dialog needs an owner window; without one, nothing opens.
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null) return;
        // An existing form is fetched in full for editing; a new form starts with null.
        FormDto? existing = id.HasValue ? await ApiClient.Instance.GetFormAsync(id.Value) : null;
        var dlg = new FormBuilderDialog(existing);
        // A false result from the dialog means nothing was saved, so no refetch happens.
        if (!await dlg.ShowDialog<bool>(owner)) return;
        await LoadAsync();
        // The list is refetched before this lookup so that a newly created form is already in
        // _all; if SavedId is not found, the send step is skipped.
        if (dlg.SendAfter)
        {
            var summary = _all.FirstOrDefault(x => x.Id == dlg.SavedId);
            if (summary is not null) await SendForm(summary);
        }
    }

    private async Task SendForm(FormSummaryDto f)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var d = new FormSendDialog(f.Id, f.Title);
        // The list refetches only when the send dialog returns true.
        if (await d.ShowDialog<bool>(owner)) await LoadAsync();
    }

    private async Task OpenResults(FormSummaryDto f)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        // Results open in their own window owned by the host, and the call waits until that window
        // finishes.
        await new FormResultsView(f.Id, f.Title).ShowAsWindow(owner);
    }

    private async Task Remind(FormSummaryDto f)
    {
        if (!await Confirm("إرسال تذكير لمن لم يردّ على «" + f.Title + "»؟")) return;
        // The message ends with a literal {link} token after the title; the null argument and the
        // channel string go to RemindFormAsync unchanged.
        var sent = await ApiClient.Instance.RemindFormAsync(f.Id, "whatsapp", null, "تذكير: يرجى تعبئة النموذج: " + f.Title + "\n{link}");
        // Zero or more counts as success and reports that many recipients; any negative value
        // shows the failure message.
        await Info(sent >= 0 ? "تم ✓" : "تعذّر", sent >= 0 ? "تم إرسال التذكير لـ " + Ar.Num(sent) + " مستلم." : "تعذّر إرسال التذكير.");
    }

    /// <summary>
    /// Closed forms get one verb; any other non-draft status gets the "sent" verb.
    /// </summary>
    private static string StatusVerb(FormSummaryDto f) => f.Status == "closed" ? "أُغلق" : "أُرسل";

    /// <summary>
    /// Any status other than active or closed, including draft and unknown values, falls to the
    /// draft style.
    /// </summary>
    private static (string bg, string fg, string label) StatusStyle(string s) => s switch
    {
        "active" => ("#E7F8EF", "#16A34A", "نشط"),
        "closed" => ("#EEF4F2", "#475569", "مغلق"),
        _ => ("#FFF4E5", "#B06A00", "مسودة"),
    };

    /// <summary>
    /// Square icon button shared by the edit and delete actions; the caller supplies the icon and
    /// its brush.
    /// </summary>
    private static Button MiniIcon(MaterialIconKind kind, IBrush color) => new()
    {
        Content = new MaterialIcon { Kind = kind, Width = 16, Height = 16, Foreground = color },
        Width = 36,
        Height = 32,
        Padding = new Thickness(0),
        CornerRadius = new CornerRadius(8),
        Background = Res("CardBg"),
        BorderBrush = Res("InputBorder"),
        BorderThickness = new Thickness(1),
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Falls back to gray when the key is missing or the resource is not a brush.
    /// </summary>
    private static IBrush Res(string key) => Application.Current!.FindResource(key) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// The icon is size by size (16 by default), with the text beside it.
    /// </summary>
    private static StackPanel IconLabel(MaterialIconKind kind, string text, IBrush fg, double size = 16)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>
    /// A null cancelText gives a dialog with only an OK button; the result is ignored.
    /// </summary>
    private Task Info(string t, string m)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return Task.CompletedTask;
        return new ConfirmDialog(t, m, "حسناً", cancelText: null).ShowDialog<bool>(owner);
    }

    /// <summary>
    /// Returns false when there is no owner window, so every confirmed action is skipped.
    /// </summary>
    private async Task<bool> Confirm(string m)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return false;
        return await new ConfirmDialog("تأكيد", m, "موافق", cancelText: "إلغاء").ShowDialog<bool>(owner);
    }
}
