using System;
using System.Collections.Generic;

namespace MidaLix.Services;

// Data shapes of the school API. The replacement server (stubs/Server) compiles these same files.

/// <summary>The signed-in state: answer of api/auth/login and api/me.</summary>
public class SessionDto
{
    public string Token { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Role { get; set; } = "";
    public List<string> Permissions { get; set; } = new();
    public int? ScopeStageId { get; set; }
    public int? ScopeClassId { get; set; }
    public string SchoolName { get; set; } = "";
    public string? SubscriptionType { get; set; }
    public DateTime? SubscriptionEnd { get; set; }
    public int SmsBalance { get; set; }
}
