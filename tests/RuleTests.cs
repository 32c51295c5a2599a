/*
 * Checks small rules: when a stored license timestamp counts as current, how NameElement keeps
 * Current among its Values, and how Util.Split breaks a list.
 */
using System;
using Xunit;

namespace IRCapture.Tests;

public class RuleTests
{
    [Fact]
    public void IsCurrent_RefusesNoTimestamp_ThreeDaysOld_AndFarAhead()
    {
        var s = new AppSettings { LicenseKey = "ABC-123" };
        Assert.False(LicenseService.IsCurrent(s));
        // A timestamp exactly Validity old is already refused, so the boundary counts as stale.
        s.LicenseValidatedUtc = DateTime.UtcNow - LicenseService.Validity;
        Assert.False(LicenseService.IsCurrent(s));
        // A timestamp a few minutes in the future is refused, not trusted.
        s.LicenseValidatedUtc = DateTime.UtcNow.AddMinutes(6);
        Assert.False(LicenseService.IsCurrent(s));
    }

    [Fact]
    public void NameElement_KeepsCurrentInValues_AndIgnoresAnEmptyCurrent()
    {
        var e = new NameElement { Values = "room, cave", Current = "cave" };
        // Empty and null assignments are ignored rather than clearing Current.
        e.Current = "";
        Assert.Equal("cave", e.Current);
        e.Current = null!;
        Assert.Equal("cave", e.Current);
        e.Values = "hall, cave";
        Assert.Equal("cave", e.Current);
        // Semicolons also separate values. With cave gone, Current falls back to the first value.
        e.Values = "hall; studio";
        Assert.Equal("hall", e.Current);
        // Empty Values leave Current as it was.
        e.Values = "";
        Assert.Equal("hall", e.Current);
    }

    [Fact]
    public void Split_TrimsAndDropsEmptyPieces() =>
        Assert.Equal(new[] { "a", "b c", "d" }, Util.Split(" a,, b c ;;d ; "));
}
