/*
 * Tests the settings file and LicenseManager, which share one JSON file under ApplicationData and
 * the static LicenseManager.S. They check that settings survive a save and load, and that Load
 * always yields five name elements and falls back to defaults when the file can't be used. They
 * also check how validating or clearing a key updates the stored key, its timestamp and the last
 * message.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace IRCapture.Tests;

/// <summary>Everything that saves settings or uses LicenseManager's static state runs here, one at a time.</summary>
[CollectionDefinition("Settings")]
public class SettingsCollection { }

/// <summary>
/// Joining the "Settings" collection stops these tests from running in parallel with others that
/// write the same file or static state.
/// </summary>
[Collection("Settings")]
public class SettingsTests
{
    [Fact]
    public void Settings_AreKeptBetweenStarts()
    {
        var s = new AppSettings { BaseName = "hall", SampleRate = 96000, TrimStart = false };
        // Values must hold "8" before Current is set, because Current only accepts a listed value.
        s.Elements[1].Values = "7, 8";
        s.Elements[1].Current = "8";
        s.Save();

        var back = AppSettings.Load();
        Assert.Equal("hall", back.BaseName);
        Assert.Equal(96000, back.SampleRate);
        Assert.False(back.TrimStart);
        Assert.Equal("8", back.Elements[1].Current);
    }

    [Fact]
    public void Load_KeepsFiveElements_AndFallsBackToDefaultsOnAnUnreadableFile()
    {
        var s = new AppSettings();
        // A new AppSettings has five elements, so seven are saved here; Load must cut them back to
        // five.
        s.Elements.AddRange(new[] { new NameElement(), new NameElement() });
        s.Save();
        Assert.Equal(5, AppSettings.Load().Elements.Count);
        // This leaves two elements, and Load must pad them back to five.
        s.Elements.RemoveRange(2, 5);
        s.Save();
        Assert.Equal(5, AppSettings.Load().Elements.Count);

        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IRCapture", "settings.json");
        // Broken JSON must give the defaults, not an exception.
        File.WriteAllText(file, "{ not json");
        var d = AppSettings.Load();
        Assert.Equal("ir", d.BaseName);
        Assert.Equal(48000, d.SampleRate);
        // A literal JSON null must still give a full default object.
        File.WriteAllText(file, "null");
        Assert.Equal(5, AppSettings.Load().Elements.Count);
    }

    [Fact]
    public async Task LicenceKey_ValidateAndClear()
    {
        var s = LicenseManager.S = new AppSettings();
        var blank = await LicenseManager.ValidateNowAsync("  ");
        Assert.Equal(LicenseOutcome.Invalid, blank.Outcome);
        Assert.Equal("Enter a license key.", blank.Message);

        // No Windows machine GUID here: the check ends before any request.
        var r = await LicenseManager.ValidateNowAsync(" ABC-123 ");
        // Even when validation fails, the trimmed key is stored and saved, but it gets no
        // timestamp and no license.
        Assert.Equal(LicenseOutcome.Error, r.Outcome);
        Assert.Equal("ABC-123", s.LicenseKey);
        Assert.Equal(DateTime.MinValue, s.LicenseValidatedUtc);
        Assert.False(LicenseManager.IsLicensed);
        Assert.Equal("ABC-123", AppSettings.Load().LicenseKey);

        LicenseManager.Clear();
        Assert.Equal("", s.LicenseKey);
        Assert.Equal("License removed.", LicenseManager.LastMessage);
    }

    [Fact]
    public async Task AnError_KeepsTheStoredKeysTimestamp_ButResetsANewKeys()
    {
        // One hour past Validity, so a reset to MinValue could not be mistaken for this value.
        var old = DateTime.UtcNow - LicenseService.Validity - TimeSpan.FromHours(1);
        var s = LicenseManager.S = new AppSettings { LicenseKey = "ABC-123", LicenseValidatedUtc = old };
        await LicenseManager.ValidateNowAsync("ABC-123");
        Assert.Equal(old, s.LicenseValidatedUtc);
        // A different key replaces the stored one and drops the old key's timestamp.
        await LicenseManager.ValidateNowAsync("XYZ-9");
        Assert.Equal("XYZ-9", s.LicenseKey);
        Assert.Equal(DateTime.MinValue, s.LicenseValidatedUtc);
    }

    [Fact]
    public void NeedsValidation_WhenNeverStale_OrAheadOfTheClock_AndOnlyWithAKey()
    {
        // A key that has never been validated needs validation.
        var s = LicenseManager.S = new AppSettings { LicenseKey = "ABC-123" };
        Assert.True(LicenseManager.NeedsValidation);
        s.LicenseValidatedUtc = DateTime.UtcNow - LicenseService.Validity;
        Assert.True(LicenseManager.NeedsValidation);
        s.LicenseValidatedUtc = DateTime.UtcNow.AddMinutes(10);
        Assert.True(LicenseManager.NeedsValidation);
        // A blank key needs no validation, whatever the timestamp.
        s.LicenseKey = " ";
        Assert.False(LicenseManager.NeedsValidation);
    }
}
