using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace MidaLix.Services;

// Account area: the account, the school record, the home dashboard, support tickets, feedback and
// billing.
public partial class ApiClient
{
    // ---- account -------------------------------------------------------------------------------

    public Task<AccountDto?> GetAccountAsync() => GetAsync<AccountDto>("api/account");

    /// <summary>Owner only (403 for a sub-user).</summary>
    public Task<HttpResponseMessage> UpdateAccountAsync(string? contactName, string? mobile, string? country)
        => PutAsync("api/account", new { contactName, mobile, country });

    /// <summary>Owner only; 400 on an invalid address.</summary>
    public Task<HttpResponseMessage> ChangeEmailAsync(string email) => PutAsync("api/account/email", new { email });

    /// <summary>For the signed-in user; 400 on a wrong current password or a new one under 6 characters.</summary>
    public Task<HttpResponseMessage> ChangePasswordAsync(string current, string newPassword)
        => PostAsync("api/account/password", new { current, newPassword });

    // ---- school --------------------------------------------------------------------------------

    public Task<SchoolDto?> GetSchoolAsync() => GetAsync<SchoolDto>("api/school");

    /// <summary>Owner only; on success the cached school name is read again.</summary>
    public async Task<HttpResponseMessage> UpdateSchoolAsync(SchoolDto dto)
    {
        var res = await PutAsync("api/school", dto);
        if (res.IsSuccessStatusCode) await RefreshSessionAsync();
        return res;
    }

    // ---- home ----------------------------------------------------------------------------------

    public Task<DashboardDto?> GetDashboardAsync()
        => GetAsync<DashboardDto>(CurrentStageId is int s ? $"api/dashboard?stageId={s}" : "api/dashboard");

    // ---- support -------------------------------------------------------------------------------

    /// <summary>This school's tickets, newest first.</summary>
    public Task<List<SupportTicketDto>> GetSupportTicketsAsync() => GetListAsync<SupportTicketDto>("api/support/tickets");

    public Task<SupportTicketDetailDto?> GetSupportTicketAsync(int id) => GetAsync<SupportTicketDetailDto>($"api/support/tickets/{id}");

    /// <summary>Opens a ticket (type problem|suggestion) with an optional image; null on failure.</summary>
    public Task<SupportTicketDto?> CreateSupportTicketAsync(string type, string category, string subject, string body, byte[]? image = null, string? imageName = null)
        => SendForAsync<SupportTicketDto>(HttpMethod.Post, "api/support/tickets", new
        {
            type, category, subject, body,
            imageBase64 = image == null ? null : Convert.ToBase64String(image),
            imageName,
        });

    public Task<HttpResponseMessage> ReplySupportTicketAsync(int id, string text) => PostAsync($"api/support/tickets/{id}/reply", new { text });

    public Task<HttpResponseMessage> CloseSupportTicketAsync(int id) => PostAsync($"api/support/tickets/{id}/close");

    public Task<byte[]?> GetSupportAttachmentAsync(int id) => GetBytesAsync($"api/support/tickets/{id}/attachment");

    /// <summary>type suggestion|problem|praise, rating 0–5 (0 = not rated).</summary>
    public Task<HttpResponseMessage> SubmitFeedbackAsync(string screen, string type, int rating, string opinion, string? improve)
        => PostAsync("api/feedback", new { screen, type, rating, opinion, improve });

    // ---- billing -------------------------------------------------------------------------------

    public Task<SubscriptionDto?> GetSubscriptionAsync() => GetAsync<SubscriptionDto>("api/billing/subscription");

    /// <summary>Creates an invoice for a plan (renew, sms500, sms1000, sms5000); null on failure.</summary>
    public Task<InvoiceDto?> CreateInvoiceAsync(string plan) => SendForAsync<InvoiceDto>(HttpMethod.Post, "api/billing/invoices", new { plan });

    public Task<PaymentStatusDto?> ConfirmPaymentAsync(string transactionNo)
        => SendForAsync<PaymentStatusDto>(HttpMethod.Post, $"api/billing/invoices/{Q(transactionNo)}/confirm");
}
