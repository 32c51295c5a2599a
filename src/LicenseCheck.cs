namespace IRCapture;

/// <summary>The outcome of a remote validation and its accompanying message.</summary>
public record LicenseCheck(LicenseOutcome Outcome, string Message);
