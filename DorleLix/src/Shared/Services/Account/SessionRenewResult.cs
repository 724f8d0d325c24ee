namespace DorleLix.Modules.Shared.Services.Account;

/// <summary>What a session renewal attempt came to.</summary>
public sealed record SessionRenewResult(SessionRenewal Outcome, string? Message = null);
