namespace IRCapture;

/// <summary>
/// Unreachable is distinct from Invalid, so a failed server contact can be told apart from a
/// rejected key.
/// </summary>
public enum LicenseOutcome { Valid, Invalid, Unreachable }

/// <summary>The outcome of a remote validation and its accompanying message.</summary>
public record LicenseCheck(LicenseOutcome Outcome, string Message);
