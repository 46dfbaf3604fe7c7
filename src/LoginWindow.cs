/*
 * Runs a two-step sign-in inside one card. The credentials panel (_form) and the stage panel
 * (_stageStep) are swapped by visibility, and ShowStages hides the first as it shows the second.
 * SignInAsync checks the fields and calls LoginAsync, then decides whether a stage must be chosen.
 * A stage-scoped account, or a school with zero or one stage, goes straight to OpenMain; otherwise
 * ShowStages builds one button per stage. Every successful path ends in OpenMain, which makes a
 * new MainWindow the desktop's main window and then closes this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// The first window: username + password → sign-in, then the stage step (skipped for a user
/// scoped to a stage), then the main window takes its place.
/// </summary>
public class LoginWindow : Window
{
    // Standard order for the known stages; unknown stages follow alphabetically (as StagePickerDialog).
    private static readonly string[] Order = { "المرحلة الابتدائية", "المرحلة المتوسطة", "المرحلة الثانوية", "رياض الأطفال" };

    /// <summary>
    /// SignInAsync reads these two fields; the password box masks its display only, and its Text
    /// holds the typed characters.
    /// </summary>
    private readonly TextBox _user, _pass;
    private readonly TextBlock _error;
    private readonly Button _signIn;
    /// <summary>
    /// _stageList is cleared and refilled each time ShowStages runs.
    /// </summary>
    private readonly StackPanel _form, _stageStep, _stageList;

    /// <summary>The main window that sign-in opened (null until then).</summary>
    internal MainWindow? Main { get; private set; }

    public LoginWindow()
    {
        Title = "تسجيل الدخول — إتقان";
        Width = 460; Height = 600;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        // Tok returns gray for any key missing from the application resources.
        Background = Tok("CanvasBg");

        var body = new StackPanel { Margin = new Thickness(28, 26), Spacing = 12 };

        // Brand: logo tile, product name, one line about it.
        body.Children.Add(new Border
        {
            Width = 64, Height = 64, CornerRadius = new CornerRadius(16), Background = Tok("BrandTint"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new MaterialIcon { Kind = MaterialIconKind.SchoolOutline, Width = 34, Height = 34, Foreground = Tok("BrandPrimary"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        body.Children.Add(new TextBlock { Text = "إتقان", FontSize = 24, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary"), HorizontalAlignment = HorizontalAlignment.Center });
        // The negative top margin pulls the tagline up against the product name.
        body.Children.Add(new TextBlock { Text = "إدارة المدرسة والتواصل مع أولياء الأمور", FontSize = 13, Foreground = Tok("TextMuted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -6, 0, 8) });

        // Step 1: the credentials.
        _form = new StackPanel { Spacing = 8 };
        _form.Children.Add(Lbl("اسم المستخدم"));
        _user = Input("User", "اسم المستخدم");
        _form.Children.Add(_user);
        _form.Children.Add(Lbl("كلمة المرور"));
        _pass = Input("Password", "••••••");
        // Masks the typed characters on screen only; SignInAsync reads the real text from Text.
        _pass.PasswordChar = '•';
        _form.Children.Add(_pass);
        // Hidden until Err fills it. SignInAsync hides it again before each login attempt.
        _error = new TextBlock { Name = "Error", Foreground = Tok("Danger"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        _form.Children.Add(_error);
        _signIn = new Button
        {
            Name = "SignIn", Classes = { "primary" }, Height = 44, Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = IconLabel(MaterialIconKind.Login, "دخول"),
        };
        // Both this click and Enter (see the KeyDown handler) lead to the same SignInAsync.
        _signIn.Click += async (_, _) => await SignInAsync();
        _form.Children.Add(_signIn);
        body.Children.Add(_form);

        // Step 2: the stage to work on (StagePickerDialog's look).
        _stageStep = new StackPanel { Spacing = 10, IsVisible = false };
        _stageStep.Children.Add(new TextBlock { Text = "اختر المرحلة", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        _stageStep.Children.Add(new TextBlock
        {
            Text = "اختر المرحلة التي تريد العمل عليها — يمكنك التغيير لاحقاً من الأعلى.",
            FontSize = 13.5, Foreground = Tok("TextMuted"), TextWrapping = TextWrapping.Wrap,
        });
        _stageList = new StackPanel { Name = "StageList", Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        _stageStep.Children.Add(_stageList);
        body.Children.Add(_stageStep);

        Content = new Border
        {
            Background = Brushes.White,
            BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(24),
            VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 18 50 -14 #40000000"),
            Child = body,
        };

        // Enter signs in while the credentials step is shown.
        KeyDown += async (_, e) =>
        {
            // Enter does nothing on the stage step because _form is hidden. It also does nothing
            // while a login is pending because _signIn is disabled, so a second request is not
            // started. Handled stops the key from going further.
            if (e.Key == Key.Enter && _form.IsVisible && _signIn.IsEnabled) { e.Handled = true; await SignInAsync(); }
        };
        // The username box takes focus once the window is shown, so typing can start at once.
        Opened += (_, _) => _user.Focus();
    }

    private async Task SignInAsync()
    {
        // The username is trimmed but the password is not, so spaces inside or around a password
        // are sent as typed.
        var user = _user.Text?.Trim() ?? "";
        var pass = _pass.Text ?? "";
        // Empty fields are rejected before any network call.
        if (user.Length == 0 || pass.Length == 0) { Err("أدخل اسم المستخدم وكلمة المرور."); return; }

        _error.IsVisible = false;
        // The button is disabled for the duration of the call, which also blocks the Enter
        // shortcut.
        _signIn.IsEnabled = false;
        bool ok = await ApiClient.Instance.LoginAsync(user, pass);
        _signIn.IsEnabled = true;
        // LoginAsync returns only a bool, so one message covers wrong credentials and an
        // unreachable server alike.
        if (!ok) { Err("تعذّر الدخول: اسم المستخدم أو كلمة المرور غير صحيحة، أو الخادم غير متاح."); return; }

        // A user scoped to a stage works in that stage only: no step.
        if (ApiClient.Instance.ScopeStageId is int scope)
        {
            // A scoped user's stage is set directly and the stage list is never fetched.
            ApiClient.Instance.SetCurrentStage(scope);
            OpenMain();
            return;
        }
        var stages = await ApiClient.Instance.GetStagesAsync();
        // With zero stages no current stage is set; with exactly one it is chosen without asking.
        if (stages.Count <= 1)
        {
            if (stages.Count == 1) ApiClient.Instance.SetCurrentStage(stages[0].Id);
            OpenMain();
            return;
        }
        // Reached only with two or more stages.
        ShowStages(stages.Select(s => (s.Id, s.Name)));
    }

    private void ShowStages(IEnumerable<(int Id, string Name)> stages)
    {
        _form.IsVisible = false;
        _stageStep.IsVisible = true;
        _stageList.Children.Clear();
        // Stages named in Order sort by their index there; any other name gets int.MaxValue and so
        // comes after them, ordered by name. For example, an unknown stage, kindergarten and
        // primary come out as primary (index 0), kindergarten (index 3), then the unknown stage.
        foreach (var stg in stages.OrderBy(s => { int i = Array.IndexOf(Order, s.Name); return i < 0 ? int.MaxValue : i; }).ThenBy(s => s.Name))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(new MaterialIcon { Kind = MaterialIconKind.SchoolOutline, Width = 18, Height = 18, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = stg.Name, VerticalAlignment = VerticalAlignment.Center });
            var btn = new Button
            {
                Classes = { "primary" }, Content = row, Height = 44,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(14, 0),
            };
            // Each button captures its own stage id for its click handler.
            int id = stg.Id;
            // The current stage is set before OpenMain constructs the main window.
            btn.Click += (_, _) => { ApiClient.Instance.SetCurrentStage(id); OpenMain(); };
            _stageList.Children.Add(btn);
        }
    }

    /// <summary>Design preview: the stage step with the standard stages, without a server.</summary>
    public void RevealStageDemo() => ShowStages(Order.Select((name, i) => (i + 1, name)));

    /// <summary>The main window replaces this one as the desktop's main window.</summary>
    private void OpenMain()
    {
        // Main stays null until this point and afterwards refers to the window that took over.
        Main = new MainWindow();
        // The lifetime's main window is pointed at the new window, and the new window is shown
        // before this one closes, so closing the login window leaves the application a main
        // window.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
            life.MainWindow = Main;
        Main.Show();
        Close();
    }

    /// <summary>
    /// Shows a message in the error line under the password box.
    /// </summary>
    private void Err(string m) { _error.Text = m; _error.IsVisible = true; }

    /// <summary>
    /// Builds the shared text box style; name and watermark are the only parts that differ between
    /// the two fields.
    /// </summary>
    private static TextBox Input(string name, string watermark) => new()
    {
        Name = name, Height = 44, CornerRadius = new CornerRadius(10), FontSize = 14, Watermark = watermark,
        VerticalContentAlignment = VerticalAlignment.Center, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), BorderThickness = new Thickness(1),
    };

    private static TextBlock Lbl(string t) => new() { Text = t, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") };

    /// <summary>
    /// The icon is forced left-to-right so it does not take on the window's right-to-left
    /// direction; the text beside it still does.
    /// </summary>
    private static Control IconLabel(MaterialIconKind kind, string text) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new MaterialIcon { Kind = kind, Width = 18, Height = 18, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight },
            new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center },
        },
    };

    /// <summary>A missing key falls back to gray.</summary>
    private static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;
}
