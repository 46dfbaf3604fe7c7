/*
 * Tests the shared ApiClient singleton against the in-process TestServer across sign-in, account
 * and school edits, support tickets, feedback, billing and the dashboard, and drive LoginWindow
 * and SupportDialog headlessly. Login state, role, current stage and cached subscription data all
 * live on ApiClient.Instance, so one test's sign-in carries into the next. Each test starts with
 * TestServer.StartAsync or EnsureAsync. Tests that sign in as another user or sign out call
 * EnsureAsync again in a finally block. Tests that change TestServer.Store restore what they
 * changed in finally, and read or write the store under its Gate lock.
 */
extern alias server;
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using server::MidaLix.Server;
using MidaLix.Services;
using MidaLix.Views;
using Xunit;

namespace MidaLix.Tests;

/// <summary>Sign-in, account, school, support, feedback, billing and the home dashboard.</summary>
public class AccountTests
{
    /// <summary>
    /// Returns the one process-wide client, so the session, role, stage and subscription fields it
    /// holds are shared by every test that uses it.
    /// </summary>
    private static ApiClient Api => ApiClient.Instance;

    /// <summary>
    /// Polls done every 20 ms until it holds or ms has been used up (8000 by default, so at most
    /// 400 checks), then asserts once more so a timeout fails with "timed out". Unlike the Until in
    /// AttendanceTests, it only delays and runs no dispatcher jobs.
    /// </summary>
    private static async Task Until(Func<bool> done, int ms = 8000)
    {
        // waited adds 20 for each delay and does not measure real time, so a slow done() stretches
        // the wait past ms.
        for (int waited = 0; !done() && waited < ms; waited += 20) await Task.Delay(20);
        Assert.True(done(), "timed out");
    }

    /// <summary>
    /// Takes the first logical descendant of type T with that Name. First throws when none matches,
    /// so a renamed control fails the test with an exception rather than an assertion.
    /// </summary>
    private static T Named<T>(Window w, string name) where T : Control =>
        w.GetLogicalDescendants().OfType<T>().First(c => c.Name == name);

    /// <summary>
    /// Raises ClickEvent straight on the button, so its Click handlers run without any pointer
    /// input.
    /// </summary>
    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [Fact]
    public async Task SignIn_accepts_the_owner_and_refuses_a_wrong_password()
    {
        await TestServer.EnsureAsync();
        // The wrong password is tried first, so the test ends signed in as the owner.
        Assert.False(await Api.LoginAsync(TestServer.User, "wrong-password"));
        Assert.True(await Api.LoginAsync(TestServer.User, TestServer.Password));
        Assert.Equal("owner", Api.CurrentRole);
        // The "owner" role checked above must grant the "students.manage" permission.
        Assert.True(Api.Can("students.manage"));
        // The client's school name must equal the store's, read under Gate because the server runs
        // in this process.
        lock (TestServer.Store.Gate) Assert.Equal(TestServer.Store.SchoolName, Api.SchoolName);
    }

    [AvaloniaFact]
    public async Task LoginWindow_stays_on_an_empty_field_or_a_wrong_password()
    {
        await TestServer.StartAsync();
        var lw = new LoginWindow();
        lw.Show();
        var error = Named<TextBlock>(lw, "Error");
        var signIn = Named<Button>(lw, "SignIn");

        Click(signIn);
        // Asserted at once, with no wait, so the empty-field check must show Error before the
        // window makes any server call.
        Assert.True(error.IsVisible);

        Named<TextBox>(lw, "User").Text = TestServer.User;
        Named<TextBox>(lw, "Password").Text = "wrong-password";
        // Error is hidden by hand, so the wait below can only pass when the wrong-password reply
        // shows it again.
        error.IsVisible = false;
        Click(signIn);
        await Until(() => error.IsVisible);
        // A failed login must open no main window and leave the login window showing.
        Assert.Null(lw.Main);
        Assert.True(lw.IsVisible);
        lw.Close();
    }

    [AvaloniaFact]
    public async Task LoginWindow_signs_in_picks_a_stage_and_opens_the_main_window()
    {
        await TestServer.StartAsync();
        // Signs out first, so the session checked later comes from the window's own sign-in.
        Api.Logout();
        var lw = new LoginWindow();
        lw.Show();
        Named<TextBox>(lw, "User").Text = TestServer.User;
        Named<TextBox>(lw, "Password").Text = TestServer.Password;
        Click(Named<Button>(lw, "SignIn"));
        var stages = Named<StackPanel>(lw, "StageList");
        // After signing in, the window either fills StageList with one button per stage or opens
        // Main at once, and the wait accepts either outcome.
        await Until(() => stages.Children.Count > 0 || lw.Main != null);
        var pick = await Api.GetStagesAsync();
        // When stages were listed, clicking the first button picks that stage and opens Main.
        if (lw.Main == null) Click((Button)stages.Children[0]);
        Assert.NotNull(lw.Main);
        Assert.True(lw.Main!.IsVisible);
        Assert.False(lw.IsVisible);
        // The stage the window picked must be one of those the server lists, which shows the pick
        // set CurrentStageId.
        Assert.Contains(pick, s => s.Id == Api.CurrentStageId);
        lw.Main.Close();
    }

    [Fact]
    public async Task ChangePassword_refuses_a_wrong_current_or_short_new_password()
    {
        await TestServer.EnsureAsync();
        // A wrong current password gives 400 even though the new one is long enough.
        Assert.Equal(HttpStatusCode.BadRequest, (await Api.ChangePasswordAsync("wrong-password", "newpass1")).StatusCode);
        // The five-character "12345" is refused, while the eight-character "newpass1" is accepted
        // below.
        Assert.Equal(HttpStatusCode.BadRequest, (await Api.ChangePasswordAsync(TestServer.Password, "12345")).StatusCode);
        try
        {
            Assert.True((await Api.ChangePasswordAsync(TestServer.Password, "newpass1")).IsSuccessStatusCode);
            Assert.True(await Api.LoginAsync(TestServer.User, "newpass1"));
        }
        finally { await Api.ChangePasswordAsync("newpass1", TestServer.Password); }
        Assert.True(await Api.LoginAsync(TestServer.User, TestServer.Password));
    }

    [Fact]
    public async Task Account_edits_are_the_owners_and_read_back()
    {
        await TestServer.EnsureAsync();
        Assert.True((await Api.UpdateAccountAsync("مدير النظام", "0501234567", "قطر")).IsSuccessStatusCode);
        // A value with no address form gives 400 and leaves the stored email as it was.
        Assert.Equal(HttpStatusCode.BadRequest, (await Api.ChangeEmailAsync("not-an-email")).StatusCode);
        Assert.True((await Api.ChangeEmailAsync("head@school.sa")).IsSuccessStatusCode);
        var a = await Api.GetAccountAsync();
        // Reads the three edits back, and the username must be unchanged.
        Assert.Equal(("0501234567", "قطر", "head@school.sa", TestServer.User), (a!.Mobile, a.Country, a.Email, a.Username));

        // Adds the "sub" user straight to the store, and only when it is missing, so running the
        // test again adds no duplicate.
        lock (TestServer.Store.Gate)
            if (TestServer.Store.Users.All(u => u.Username != "acc-sub"))
                TestServer.Store.Users.Add(new UserRec { Id = TestServer.Store.NextId(), Username = "acc-sub", Password = "subpass1", Name = "وكيل", Role = "sub" });
        try
        {
            Assert.True(await Api.LoginAsync("acc-sub", "subpass1"));
            // Each of the three owner-only edits returns 403 for a "sub" user, not 400.
            Assert.Equal(HttpStatusCode.Forbidden, (await Api.UpdateAccountAsync("x", null, null)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Api.ChangeEmailAsync("sub@school.sa")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Api.UpdateSchoolAsync(new() { Name = "x" })).StatusCode);
        }
        finally { await TestServer.EnsureAsync(); }
    }

    [Fact]
    public async Task School_update_renames_the_signed_in_school_and_keeps_the_logos()
    {
        await TestServer.EnsureAsync();
        // Kept so the finally block can restore the school exactly.
        var old = (await Api.GetSchoolAsync())!;
        // Base64 of a short fixed byte array, used to check that the logo bytes survive the round
        // trip.
        var logo = Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
        try
        {
            // "%%%" is not valid base64, so the whole update is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await Api.UpdateSchoolAsync(new() { Name = "مدرسة", LogoBase64 = "%%%" })).StatusCode);
            Assert.True((await Api.UpdateSchoolAsync(new() { Name = "مدرسة الاختبار", PrintHeader = "وزارة التعليم\nمدرسة الاختبار", LogoBase64 = logo, MinistryLogoBase64 = "" })).IsSuccessStatusCode);
            // The client's SchoolName updates from a successful update without signing in again.
            Assert.Equal("مدرسة الاختبار", Api.SchoolName);
            var s = (await Api.GetSchoolAsync())!;
            // PdfHeader.FromB64 must give back exactly the bytes that were encoded.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 }, PdfHeader.FromB64(s.LogoBase64));
            Assert.Null(PdfHeader.FromB64(s.MinistryLogoBase64));
        }
        finally { await Api.UpdateSchoolAsync(old); }
    }

    [AvaloniaFact]
    public async Task SupportDialog_sends_a_new_ticket()
    {
        await TestServer.EnsureAsync();
        var dlg = new SupportDialog();
        dlg.Show();
        var send = Named<Button>(dlg, "Send");
        Named<TextBox>(dlg, "Subject").Text = "لا تظهر تقارير الغياب";
        Named<TextBox>(dlg, "Body").Text = "عند فتح التقارير تظهر صفحة فارغة.";
        // Subject and body are filled, but no category is chosen yet.
        Click(send);
        Assert.False(dlg.Created);               // no category yet
        Named<ComboBox>(dlg, "Category").SelectedIndex = 0;
        Click(send);
        await Until(() => dlg.Created);
        // The first category in the combo box is stored with type "problem".
        Assert.Contains(await Api.GetSupportTicketsAsync(), t => t.Subject == "لا تظهر تقارير الغياب" && t.Type == "problem");
        dlg.Close();
    }

    [Fact]
    public async Task Support_tickets_list_newest_first_and_keep_the_thread()
    {
        await TestServer.EnsureAsync();
        var image = new byte[] { 0xFF, 0xD8, 0xFF, 9, 8, 7 };
        // Only the first ticket carries an attachment, so the two attachment reads below differ.
        var first = await Api.CreateSupportTicketAsync("suggestion", "ميزة جديدة مقترحة", "أول", "نص", image, "shot.jpg");
        var second = await Api.CreateSupportTicketAsync("problem", "التقارير والكشوف", "ثانٍ", "نص");
        // Type "other" is refused, and the client returns null instead of throwing.
        Assert.Null(await Api.CreateSupportTicketAsync("other", "x", "y", "z"));
        var list = await Api.GetSupportTicketsAsync();
        // The later ticket must have a lower index, so the list is newest first.
        Assert.True(list.FindIndex(t => t.Id == second!.Id) < list.FindIndex(t => t.Id == first!.Id));

        Assert.Equal(image, await Api.GetSupportAttachmentAsync(first!.Id));
        Assert.Null(await Api.GetSupportAttachmentAsync(second!.Id));
        Assert.True((await Api.ReplySupportTicketAsync(first.Id, "أي جديد؟")).IsSuccessStatusCode);
        await Api.CloseSupportTicketAsync(first.Id);
        // Replies to a closed ticket are refused.
        Assert.False((await Api.ReplySupportTicketAsync(first.Id, "بعد الإغلاق")).IsSuccessStatusCode);
        var d = await Api.GetSupportTicketAsync(first.Id);
        Assert.Equal(("closed", "shot.jpg", "نص"), (d!.Status, d.AttachmentName, d.Body));
        // The thread holds only the reply sent before closing, and the refused one was not stored.
        Assert.Equal("أي جديد؟", Assert.Single(d.Messages).Body);
    }

    [Fact]
    public async Task Feedback_needs_a_rating_or_an_opinion()
    {
        await TestServer.EnsureAsync();
        // A rating of 0 with no text is refused.
        Assert.False((await Api.SubmitFeedbackAsync("الرئيسية", "praise", 0, "", null)).IsSuccessStatusCode);
        // The kind "rant" is refused even with a rating of 3.
        Assert.False((await Api.SubmitFeedbackAsync("الرئيسية", "rant", 3, "", null)).IsSuccessStatusCode);
        Assert.True((await Api.SubmitFeedbackAsync("الرئيسية", "praise", 5, "", "أكثر")).IsSuccessStatusCode);
        // The accepted feedback is stored with its screen and rating.
        lock (TestServer.Store.Gate) Assert.Contains(TestServer.Store.Feedback, f => f.Screen == "الرئيسية" && f.Rating == 5);
    }

    [Fact]
    public async Task Subscription_is_expired_and_a_payment_is_never_confirmed_paid()
    {
        await TestServer.EnsureAsync();
        // The test server starts with a subscription whose end date is already past.
        Assert.True(Api.IsSubscriptionExpired);
        Assert.True(Api.SubscriptionEnd!.Value.Date < DateTime.UtcNow.Date);

        // A "free" plan gives no invoice.
        Assert.Null(await Api.CreateInvoiceAsync("free"));
        var inv = (await Api.CreateInvoiceAsync("renew"))!;
        Assert.StartsWith(TestServer.Url + "/pay/", inv.PaymentUrl);
        using var http = new HttpClient();
        // The payment page served by the test server must show the transaction number.
        Assert.Contains(inv.TransactionNo, await http.GetStringAsync(inv.PaymentUrl));
        // Visiting the callback URL alone must not mark the invoice as paid, which the next line
        // checks without regard to case.
        await http.GetStringAsync(inv.CallbackUrl);
        Assert.NotEqual("Paid", (await Api.ConfirmPaymentAsync(inv.TransactionNo))!.Status, StringComparer.OrdinalIgnoreCase);
        // Refreshes the session so the expiry flags come from the server again and not from the
        // cached login.
        await Api.RefreshSessionAsync();
        Assert.True(Api.IsSubscriptionExpired);

        // Only the server's own in-process renewal lifts it.
        var end = TestServer.Store.SubscriptionEnd;
        try
        {
            // RenewSubscription(30) from today must give exactly 30 days left after a refresh.
            TestServer.Store.RenewSubscription(30);
            await Api.RefreshSessionAsync();
            Assert.False(Api.IsSubscriptionExpired);
            Assert.Equal(30, Api.SubscriptionDaysLeft);
        }
        finally
        {
            // Restores the old end under Gate and refreshes, so the client no longer holds the
            // renewed dates.
            lock (TestServer.Store.Gate) TestServer.Store.SubscriptionEnd = end;
            await Api.RefreshSessionAsync();
        }
    }

    [Fact]
    public async Task Dashboard_counts_todays_absence_and_shows_it_first()
    {
        await TestServer.EnsureAsync();
        // Clears any stage left by an earlier test, so the student added below without a stage is
        // counted.
        Api.SetCurrentStage(null);
        var before = (await Api.GetDashboardAsync())!;
        var store = TestServer.Store;
        int id;
        lock (store.Gate)
        {
            // Ids are taken and rows added under Gate, so the server sees the student and its
            // absence together.
            id = store.NextId();
            store.Students.Add(new() { Id = id, Name = "طالب لوحة المعلومات" });
            // DateTime.Today is the local date, and the dashboard must count it as today.
            store.Attendance.Add(new() { Id = store.NextId(), StudentId = id, Status = "absent", Date = DateTime.Today });
        }
        try
        {
            var after = (await Api.GetDashboardAsync())!;
            Assert.Equal(before.TotalStudents + 1, after.TotalStudents);
            Assert.Equal(before.AbsentToday + 1, after.AbsentToday);
            // Present equals total minus absent, so 10 students with 1 absent gives 9 present.
            Assert.Equal(after.TotalStudents - after.AbsentToday, after.PresentToday);
            // The new absence must be the first activity entry.
            Assert.Equal("absent", after.Activity[0].Kind);
            Assert.Contains("طالب لوحة المعلومات", after.Activity[0].Text);
        }
        finally
        {
            // Removes the student and every attendance row for it, even when an assert failed.
            lock (store.Gate) { store.Students.RemoveAll(s => s.Id == id); store.Attendance.RemoveAll(r => r.StudentId == id); }
        }
    }

    [Fact]
    public async Task Signed_out_calls_fail_quietly()
    {
        await TestServer.StartAsync();
        // Signs out so each call below runs with no session.
        Api.Logout();
        try
        {
            // EnsureLoginAsync returns false after Logout instead of signing back in.
            Assert.False(await Api.EnsureLoginAsync());
            // Each signed-out call gives an empty list, null or a failed response instead of
            // throwing.
            Assert.Empty(await Api.GetSupportTicketsAsync());
            Assert.Null(await Api.GetAccountAsync());
            Assert.Null(await Api.GetSupportAttachmentAsync(1));
            Assert.False((await Api.ChangePasswordAsync("a", "bbbbbbbb")).IsSuccessStatusCode);
        }
        finally { await TestServer.EnsureAsync(); }
    }

    [Fact]
    public async Task With_no_server_the_apitest_command_says_so_and_ends_normally()
    {
        // Binds to port 0 to get a free loopback port, then stops, so nothing listens there when
        // the child process connects.
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Starts the app's own assembly under dotnet with --apitest. The environment variables
        // point it at the unused port.
        psi.ArgumentList.Add(typeof(ApiClient).Assembly.Location);
        psi.ArgumentList.Add("--apitest");
        psi.Environment["MIDALIX_API"] = "http://127.0.0.1:" + port;
        psi.Environment["MIDALIX_USER"] = TestServer.User;
        psi.Environment["MIDALIX_PASSWORD"] = TestServer.Password;
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Reads all output before waiting for exit, so a full pipe cannot hold the child process.
        var output = await p.StandardOutput.ReadToEndAsync(TestContext.Current.CancellationToken);
        await p.WaitForExitAsync(TestContext.Current.CancellationToken);
        // An unreachable server must still end with exit code 0, after reporting the failed login
        // and that the API is not reachable.
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("login: False", output);
        Assert.Contains("API not reachable", output);
    }
}
