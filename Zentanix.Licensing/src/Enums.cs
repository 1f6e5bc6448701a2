/*
 * Declares two enums: kinds of license problem, and where an account stands.
 */
namespace Zentanix.Licensing;

public enum LicenseIssue { None, Expired, Revoked, OtherApp, Unverified }

/// <summary>Where an account stands.</summary>
public enum AccessKind { Beta, Licensed, EarlyAdopter, Notice, Trial, Free, Expired }
