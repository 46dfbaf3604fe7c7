/*
 * Holds a sub-user's initial values as one positional record.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Material.Icons;
using Semi.Avalonia;

namespace MidaLix.Views;

/// <summary>
/// Omitted trailing arguments default to zero balance, no balance check and null scopes.
/// </summary>
public record SubUserInit(
    string Name,
    string Username,
    string? Mobile,
    bool IsActive,
    string[] Permissions,
    int SmsBalance = 0,
    bool CheckBalanceBeforeSend = false,
    int? ScopeStageId = null,
    int? ScopeClassId = null);
