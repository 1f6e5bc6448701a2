namespace Zentanix.Updates;

// Why the server could not be reached; the stopped screen says so.
public enum UpdateProblem { NoConnection, NoSpace, Damaged, ServerError }

/// <summary>
/// Only UpToDate and Available count as an answer in UpdateOffer.
/// </summary>
public enum CheckStatus { UpToDate, Available, NoConnection, ServerError }
