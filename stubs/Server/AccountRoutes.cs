// Stand-in for the school API server: the account routes — sign-in, the account and school
// records, the home dashboard, support tickets, feedback and billing. Billing is a stand-in: it
// issues invoices with a payment page on this server, takes no payment, and never reports "Paid".
using System.Net;
using System.Text.RegularExpressions;
using MidaLix.Services;

namespace MidaLix.Server;

public static class AccountRoutes
{
    public static void Map(WebApplication app, Store db)
    {
        app.MapPost("/api/auth/login", (LoginBody b) => db.Login(b.Username, b.Password) is { } s ? Results.Ok(s) : Results.Unauthorized());
        app.MapGet("/api/me", (HttpContext ctx) => { lock (db.Gate) return db.Session(ctx.Me()); });

        // ---- account ----
        app.MapGet("/api/account", (HttpContext ctx) =>
        {
            lock (db.Gate)
            {
                var me = ctx.Me();
                return new AccountDto
                {
                    Id = db.Owner.Id, ContactName = me.Name, Username = me.Username, Mobile = db.AccountMobile,
                    Email = db.AccountEmail, Status = db.AccountStatus, Country = db.AccountCountry,
                };
            }
        });
        app.MapPut("/api/account", (HttpContext ctx, AccountBody b) =>
        {
            if (ctx.Me().Role != "owner") return Results.StatusCode(403);
            if (string.IsNullOrWhiteSpace(b.ContactName)) return Results.BadRequest("name required");
            if (b.Country != null && !Store.Countries.Contains(b.Country)) return Results.BadRequest("unknown country");
            lock (db.Gate)
            {
                db.Owner.Name = b.ContactName.Trim();
                db.AccountMobile = string.IsNullOrWhiteSpace(b.Mobile) ? null : b.Mobile.Trim();
                if (b.Country != null) db.AccountCountry = b.Country;
            }
            return Results.Ok();
        });
        app.MapPut("/api/account/email", (HttpContext ctx, EmailBody b) =>
        {
            if (ctx.Me().Role != "owner") return Results.StatusCode(403);
            var email = (b.Email ?? "").Trim();
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Results.BadRequest("invalid email");
            lock (db.Gate) db.AccountEmail = email;
            return Results.Ok();
        });
        app.MapPost("/api/account/password", (HttpContext ctx, PasswordBody b) =>
        {
            lock (db.Gate)
            {
                var me = ctx.Me();
                if (me.Password != b.Current) return Results.BadRequest("wrong current password");
                if ((b.NewPassword ?? "").Length < 6) return Results.BadRequest("new password under 6 characters");
                me.Password = b.NewPassword!;
            }
            return Results.Ok();
        });

        // ---- school ----
        app.MapGet("/api/school", () =>
        {
            lock (db.Gate)
            {
                var s = Copy(db.School);
                s.Name = db.SchoolName;
                return s;
            }
        });
        app.MapPut("/api/school", (HttpContext ctx, SchoolDto b) =>
        {
            if (ctx.Me().Role != "owner") return Results.StatusCode(403);
            if (string.IsNullOrWhiteSpace(b.Name)) return Results.BadRequest("name required");
            if (!IsImage(b.LogoBase64) || !IsImage(b.MinistryLogoBase64)) return Results.BadRequest("logo is not base64");
            lock (db.Gate)
            {
                db.School = Copy(b);
                db.School.Name = db.SchoolName = b.Name.Trim();
            }
            return Results.Ok();
        });

        // ---- home ----
        app.MapGet("/api/dashboard", (int? stageId) => { lock (db.Gate) return db.Dashboard(stageId); });

        // ---- support ----
        app.MapGet("/api/support/tickets", () =>
        {
            lock (db.Gate)
                return db.SupportTickets.OrderByDescending(t => t.CreatedAt).ThenByDescending(t => t.Id).Select(Summary).ToList();
        });
        app.MapPost("/api/support/tickets", (TicketBody b) =>
        {
            if (b.Type is not ("problem" or "suggestion")) return Results.BadRequest("type must be problem or suggestion");
            if (string.IsNullOrWhiteSpace(b.Category) || string.IsNullOrWhiteSpace(b.Subject) || string.IsNullOrWhiteSpace(b.Body))
                return Results.BadRequest("category, subject and description are required");
            byte[]? image = null;
            if (!string.IsNullOrEmpty(b.ImageBase64))
            {
                image = FromB64(b.ImageBase64);
                if (image == null) return Results.BadRequest("image is not base64");
            }
            lock (db.Gate)
                return Results.Ok(Summary(db.NewTicket(b.Type, b.Category.Trim(), b.Subject.Trim(), b.Body.Trim(), image, b.ImageName)));
        });
        app.MapGet("/api/support/tickets/{id:int}", (int id) =>
        {
            lock (db.Gate)
            {
                var t = db.SupportTickets.FirstOrDefault(x => x.Id == id);
                if (t == null) return Results.NotFound();
                var d = Copy(t);
                d.MessageCount = t.Messages.Count;
                return Results.Ok(d);
            }
        });
        app.MapPost("/api/support/tickets/{id:int}/reply", (HttpContext ctx, int id, ReplyBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Text)) return Results.BadRequest("text required");
            lock (db.Gate)
            {
                var t = db.SupportTickets.FirstOrDefault(x => x.Id == id);
                if (t == null) return Results.NotFound();
                if (t.Status == "closed") return Results.Conflict("ticket closed");
                t.Messages.Add(new SupportMessageDto { Id = db.NextId(), FromSupport = false, Body = b.Text.Trim(), AuthorName = ctx.Me().Name, CreatedAt = DateTime.UtcNow });
                t.Status = "open";
                return Results.Ok();
            }
        });
        app.MapPost("/api/support/tickets/{id:int}/close", (int id) =>
        {
            lock (db.Gate)
            {
                var t = db.SupportTickets.FirstOrDefault(x => x.Id == id);
                if (t == null) return Results.NotFound();
                t.Status = "closed";
                return Results.Ok();
            }
        });
        app.MapGet("/api/support/tickets/{id:int}/attachment", (int id) =>
        {
            lock (db.Gate)
            {
                var t = db.SupportTickets.FirstOrDefault(x => x.Id == id);
                if (t == null || !db.SupportAttachments.TryGetValue(id, out var bytes)) return Results.NotFound();
                var type = (t.AttachmentName ?? "").EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
                return Results.File(bytes, type, t.AttachmentName);
            }
        });

        // ---- feedback ----
        app.MapPost("/api/feedback", (HttpContext ctx, FeedbackBody b) =>
        {
            if (b.Type is not ("suggestion" or "problem" or "praise")) return Results.BadRequest("unknown type");
            if (b.Rating is < 0 or > 5) return Results.BadRequest("rating 0-5");
            if (b.Rating == 0 && string.IsNullOrWhiteSpace(b.Opinion)) return Results.BadRequest("a rating or an opinion is required");
            lock (db.Gate)
                db.Feedback.Add(new FeedbackRec(ctx.Me().Id, string.IsNullOrWhiteSpace(b.Screen) ? "—" : b.Screen.Trim(), b.Type, b.Rating, (b.Opinion ?? "").Trim(), b.Improve?.Trim(), DateTime.UtcNow));
            return Results.Ok();
        });

        // ---- billing (stand-in: never paid) ----
        app.MapGet("/api/billing/subscription", () =>
        {
            lock (db.Gate)
                return new SubscriptionDto { SubscriptionPayType = db.SubscriptionType, SubscriptionEnd = db.SubscriptionEnd, SmsBalance = db.SmsBalance };
        });
        app.MapPost("/api/billing/invoices", (HttpContext ctx, InvoiceBody b) =>
        {
            if (b.Plan == null || !Store.Plans.TryGetValue(b.Plan, out var plan)) return Results.BadRequest("unknown plan");
            var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            lock (db.Gate)
            {
                var tx = $"TX{DateTime.UtcNow:yyMMdd}{db.NextId():D5}";
                var inv = new InvoiceDto
                {
                    TransactionNo = tx, Plan = b.Plan, Description = plan.Description, Amount = plan.Amount,
                    PaymentUrl = $"{baseUrl}/pay/{tx}", CallbackUrl = $"{baseUrl}/pay/{tx}/return", Status = "Unpaid",
                };
                db.Invoices.Add(inv);
                return Results.Ok(inv);
            }
        });
        app.MapPost("/api/billing/invoices/{tx}/confirm", (string tx) =>
        {
            lock (db.Gate)
            {
                var inv = db.Invoices.FirstOrDefault(x => x.TransactionNo == tx);
                return inv == null ? Results.NotFound() : Results.Ok(new PaymentStatusDto { TransactionNo = tx, Status = inv.Status });
            }
        });

        // Public pages of the payment stand-in: the invoice page and the address it returns to.
        app.MapGet("/pay/{tx}", (string tx) =>
        {
            InvoiceDto? inv;
            lock (db.Gate) inv = db.Invoices.FirstOrDefault(x => x.TransactionNo == tx);
            if (inv == null) return Results.NotFound();
            return Page("إتمام الدفع",
                $"<h2>{H(inv.Description)}</h2><p>رقم العملية: {H(inv.TransactionNo)}</p><p>المبلغ: {inv.Amount:0.##} ر.س</p>" +
                "<p>هذه صفحة دفع بديلة على خادم الاختبار: لا تستقبل أي مدفوعات.</p>" +
                $"<p><a href=\"{H(inv.CallbackUrl)}\">العودة إلى البرنامج</a></p>");
        });
        app.MapGet("/pay/{tx}/return", (string tx) =>
        {
            lock (db.Gate)
            {
                var inv = db.Invoices.FirstOrDefault(x => x.TransactionNo == tx);
                if (inv == null) return Results.NotFound();
                // The payer came back without a payment having been taken: the invoice waits.
                if (inv.Status == "Unpaid") inv.Status = "Pending";
            }
            return Page("حالة الدفع", "<h2>لم تتم عملية الدفع</h2><p>لم يُستلم أي مبلغ. أغلق هذه النافذة للعودة إلى البرنامج.</p>");
        });
    }

    private static string H(string s) => WebUtility.HtmlEncode(s);

    private static IResult Page(string title, string body) => Results.Content(
        $"<!DOCTYPE html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\"><title>{H(title)}</title></head><body style=\"font-family:sans-serif;padding:24px\">{body}</body></html>",
        "text/html; charset=utf-8");

    private static bool IsImage(string? b64) => string.IsNullOrEmpty(b64) || FromB64(b64) != null;

    private static byte[]? FromB64(string b64)
    {
        try { return Convert.FromBase64String(b64.Trim()); }
        catch (FormatException) { return null; }
    }

    private static SupportTicketDto Summary(SupportTicketDetailDto t) => new()
    {
        Id = t.Id, Ref = t.Ref, Type = t.Type, Category = t.Category, Subject = t.Subject, Status = t.Status,
        CreatedAt = t.CreatedAt, HasAttachment = t.HasAttachment, MessageCount = t.Messages.Count,
    };

    private static T Copy<T>(T value) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(value))!;

    public record LoginBody(string Username, string Password);
    public record AccountBody(string? ContactName, string? Mobile, string? Country);
    public record EmailBody(string? Email);
    public record PasswordBody(string? Current, string? NewPassword);
    public record TicketBody(string? Type, string? Category, string? Subject, string? Body, string? ImageBase64, string? ImageName);
    public record ReplyBody(string? Text);
    public record FeedbackBody(string? Screen, string? Type, int Rating, string? Opinion, string? Improve);
    public record InvoiceBody(string? Plan);
}
