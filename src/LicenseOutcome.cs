/*
 * Three-value result type, keeping Error separate from Invalid.
 */
namespace IRCapture;

public enum LicenseOutcome
{
    Valid,
    Invalid,
    Error,
}
