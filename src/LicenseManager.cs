using System;
using System.Threading.Tasks;

namespace IRCapture;

/// <summary>
/// Orchestrates activation: owns the retry schedule, the grace period applied to
/// Error outcomes, and persistence through AppSettings.
/// </summary>
public static class LicenseManager
{
    public static AppSettings S = null!;

    /// <summary>Message from the most recent validation or removal, for the UI.</summary>
    public static string LastMessage = "";

    static bool working;
    static DateTime nextAutoUtc = DateTime.MinValue;

    /// <summary>Raised whenever the license state changes.</summary>
    public static event Action? Changed;

    public static bool IsLicensed => S != null && LicenseService.IsCurrent(S);

    /// <summary>True when the stored key hasn't been (re)validated within RefreshAfter.</summary>
    public static bool NeedsValidation
    {
        get
        {
            if (S == null || string.IsNullOrWhiteSpace(S.LicenseKey)) return false;
            TimeSpan age = DateTime.UtcNow - S.LicenseValidatedUtc;
            // With RefreshAfter at 1 day and Validity at 3 days, a key is re-checked daily and
            // survives about two more days of Error outcomes. A timestamp more than five minutes
            // in the future forces a check.
            return S.LicenseValidatedUtc == DateTime.MinValue
                   || age >= LicenseService.RefreshAfter
                   || age < TimeSpan.FromMinutes(-5);
        }
    }

    /// <summary>
    /// Validate now, apply the outcome, return it. Server errors keep any previously
    /// activated key alive (within Validity) — only an explicit server verdict of
    /// "invalid" turns that off.
    /// </summary>
    public static async Task<LicenseCheck> ValidateNowAsync(string key)
    {
        // Trimmed so the comparison with the stored key in Apply matches a key that was saved
        // trimmed.
        key = (key ?? "").Trim();
        // Set for the whole call so AutoCheckAsync skips while a validation is in flight.
        working = true;
        try
        {
            LicenseCheck r = await LicenseService.ValidateAsync(key);
            Apply(key, r);
            return r;
        }
        finally { working = false; }
    }

    static void Apply(string key, LicenseCheck r)
    {
        LastMessage = r.Message;
        switch (r.Outcome)
        {
            case LicenseOutcome.Valid:
                S.LicenseKey = key;
                S.LicenseValidatedUtc = DateTime.UtcNow;
                // No back-off after success, so NeedsValidation alone decides the next automatic
                // check.
                nextAutoUtc = DateTime.MinValue;
                break;
            case LicenseOutcome.Invalid:
                // The server refused this key: drop any earlier activation.
                S.LicenseKey = key;
                S.LicenseValidatedUtc = DateTime.MinValue;
                // A refused key is retried automatically only after six hours.
                nextAutoUtc = DateTime.UtcNow.AddHours(6);
                break;
            // Grace covers only the key already stored. Errors are retried after 15 minutes.
            default: // Error: server unreachable / unusable reply.
                if (key != S.LicenseKey)
                {
                    // New key that has never been validated: can't take it on faith.
                    S.LicenseKey = key;
                    S.LicenseValidatedUtc = DateTime.MinValue;
                }
                // else: keep the entitlement already earned (grace).
                nextAutoUtc = DateTime.UtcNow.AddMinutes(15);
                break;
        }
        S.Save();
        Changed?.Invoke();
    }

    public static void Clear()
    {
        S.LicenseKey = "";
        S.LicenseValidatedUtc = DateTime.MinValue;
        LastMessage = "License removed.";
        S.Save();
        Changed?.Invoke();
    }

    /// <summary>Heartbeat hook for a periodic timer.</summary>
    public static async Task AutoCheckAsync()
    {
        if (S == null || working) return;
        if (string.IsNullOrWhiteSpace(S.LicenseKey)) return;
        // The back-off is set by Apply. MinValue means there is no wait.
        if (DateTime.UtcNow < nextAutoUtc) return;
        if (NeedsValidation) await ValidateNowAsync(S.LicenseKey);
    }
}
