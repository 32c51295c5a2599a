using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace IRCapture;

/// <summary>
/// License activation against the licensing service.
///
/// Contract with the server:
///   POST https://licensing.example/lkv
///   body { "license_key": "...", "machine_id": "..." }
///   valid   -> HTTP 200 and response JSON has valid:true (alternatives:
///              is_valid|success|activated|licensed|active,
///              status in {valid,active,activated,ok,success}).
///   invalid -> HTTP 400-404, 410 or 422, or valid:false / status:invalid|expired|... — the
///              server's message string is shown to the user as-is.
///   anything else (5xx, timeout, DNS, malformed reply) -> Error, and the
///   caller treats it as "still licensed" while we're inside the grace period.
/// </summary>
public static class LicenseService
{
    public const string Url = "https://licensing.example/lkv";

    /// <summary>How long a successful activation is trusted without revalidating.</summary>
    public static readonly TimeSpan Validity = TimeSpan.FromDays(3);
    /// <summary>How stale the stored result becomes before we hit the server again.</summary>
    public static readonly TimeSpan RefreshAfter = TimeSpan.FromDays(1);

    /// <summary>
    /// One shared client serves every call. Requests running past 15 seconds are cancelled and
    /// surface as the TaskCanceledException handled below.
    /// </summary>
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Windows MachineGuid, uppercased. Null only if it can't be read.</summary>
    public static string? MachineId()
    {
        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process reads the real key rather
            // than the redirected one.
            using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            string? g = k?.GetValue("MachineGuid") as string;
            // Trimmed and uppercased so the same machine always sends the same ID, whatever the
            // stored casing.
            return string.IsNullOrWhiteSpace(g) ? null : g.Trim().ToUpperInvariant();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>True when a stored key is covered by a successful activation inside the validity window.</summary>
    public static bool IsCurrent(AppSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.LicenseKey)) return false;
        if (s.LicenseValidatedUtc == DateTime.MinValue) return false;
        TimeSpan age = DateTime.UtcNow - s.LicenseValidatedUtc;
        // Up to five minutes in the future is tolerated for small clock differences. Example:
        // validated 2 days ago gives an age of 2 days, which is current. At 3 days or more, or
        // more than 5 minutes ahead, it is not.
        return age >= TimeSpan.FromMinutes(-5) && age < Validity;
    }

    public static async Task<LicenseCheck> ValidateAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return new LicenseCheck(LicenseOutcome.Invalid, "Enter a license key.");
        // Without an ID the key can't be bound to this machine. That is reported as Error, not
        // Invalid, so the caller's grace still applies.
        string? machine = MachineId();
        if (machine == null)
            return new LicenseCheck(LicenseOutcome.Error, "Could not read the Windows machine GUID.");

        // A timeout arrives as TaskCanceledException. Every other failure also becomes Error, so
        // no exception reaches the caller.
        try
        {
            string body = JsonSerializer.Serialize(new { license_key = key, machine_id = machine });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using HttpResponseMessage resp = await Http.PostAsync(Url, content);
            string text = await resp.Content.ReadAsStringAsync();
            return Interpret(resp.StatusCode, text);
        }
        catch (TaskCanceledException)
        { return new LicenseCheck(LicenseOutcome.Error, "The license server did not respond in time."); }
        catch (Exception e)
        { return new LicenseCheck(LicenseOutcome.Error, "Could not reach the license server: " + e.Message); }
    }

    static LicenseCheck Interpret(System.Net.HttpStatusCode code, string body)
    {
        bool valid = false, rejected = false;
        string? msg = null, codeStr = null;

        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Keys are matched case-insensitively. Only the first string message is kept, but
                // every later boolean or status field still counts.
                foreach (JsonProperty p in root.EnumerateObject())
                {
                    string name = p.Name.ToLowerInvariant();
                    JsonElement v = p.Value;
                    if (name is "valid" or "is_valid" or "success" or "activated" or "licensed" or "active")
                    {
                        if (v.ValueKind == JsonValueKind.True) valid = true;
                        else if (v.ValueKind == JsonValueKind.False) rejected = true;
                    }
                    else if (name == "status" && v.ValueKind == JsonValueKind.String)
                    {
                        string s = (v.GetString() ?? "").ToLowerInvariant();
                        if (s is "valid" or "active" or "activated" or "ok" or "success") valid = true;
                        else if (s is "invalid" or "expired" or "revoked" or "inactive" or "error"
                                    or "failed" or "limit_reached")
                            rejected = true;
                    }
                    else if (name is "message" or "error" or "reason" or "msg")
                    {
                        if (v.ValueKind == JsonValueKind.String && msg == null) msg = v.GetString();
                    }
                    else if (name == "code" && v.ValueKind == JsonValueKind.String)
                    {
                        codeStr = v.GetString();
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Non-JSON body: fall through to the HTTP status code below.
        }

        // A machine-readable code is shown only when no message string was sent.
        msg ??= codeStr;
        int status = (int)code;
        bool httpOk = status >= 200 && status < 300;

        // An explicit rejection wins even if another field said valid or the HTTP status was 2xx.
        if (rejected) return new LicenseCheck(LicenseOutcome.Invalid, msg ?? "The license server rejected this key.");
        if (valid && httpOk) return new LicenseCheck(LicenseOutcome.Valid, msg ?? "License validated.");
        // These statuses mean Invalid even when the body is empty or not JSON.
        if (status is >= 400 and <= 404 or 410 or 422)
            return new LicenseCheck(LicenseOutcome.Invalid, msg ?? $"License rejected (HTTP {status}).");

        // Reached a server but the answer makes no valid/invalid sense (typically
        // a 5xx or an unexpected body). Treat it as a transport problem.
        if (httpOk)
        {
            string snippet = (body ?? "").Trim();
            // Cut to 160 characters to keep the user-facing message short.
            if (snippet.Length > 160) snippet = snippet[..160];
            return new LicenseCheck(LicenseOutcome.Error, "Unexpected reply from the license server: " + snippet);
        }
        return new LicenseCheck(LicenseOutcome.Error, $"The license server returned HTTP {status}.");
    }
}
