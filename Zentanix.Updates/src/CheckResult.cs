namespace Zentanix.Updates;

/// <summary>
/// The result of asking the server for an update.
///
/// <see cref="CheckStatus.NoConnection"/> and <see cref="CheckStatus.ServerError"/> are kept apart on purpose: they
/// tell the user to look for themselves and are not a reason to interrupt.
/// </summary>
public sealed record CheckResult(CheckStatus Status, UpdateItem? Update = null);
