/*
 * Checks the capture path end to end: sweeps made by Dsp.MakeSweep are shaped into fake room
 * responses, pushed through a Recorder by Driver.Feed, deconvolved, finished, written as a 24-bit
 * WAV and read back with NAudio. The other tests cover one stage each: the playback source and its
 * peak meter, the Recorder's stop rules and first-error handling, trimming and fading in
 * Dsp.Finish, and the shape of MakeSweep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Wave;
using Xunit;

namespace IRCapture.Tests;

public class AudioTests
{
    /// <summary>The sweep delayed by `delay` frames at `gain`, plus an echo `echoGain` later by `echoDelay`.</summary>
    static float[] Room(float[] sweep, int delay, float gain, int echoDelay, float echoGain)
    {
        // Sized so the echo of the last sample still fits: a 16000-frame sweep with delay 200 and
        // echoDelay 800 gives 17000, and the echo of index 15999 lands at 16999.
        var y = new float[sweep.Length + delay + echoDelay];
        for (int i = 0; i < sweep.Length; i++)
        {
            y[i + delay] += gain * sweep[i];
            y[i + delay + echoDelay] += echoGain * sweep[i];
        }
        return y;
    }

    /// <summary>
    /// Compares absolute values, so a negative spike can win; on ties, IndexOf returns the first
    /// index.
    /// </summary>
    static int ArgMax(float[] a) { var m = a.Select(Math.Abs).ToArray(); return Array.IndexOf(m, m.Max()); }

    [Fact]
    public void Capture_SavesTheRoomsImpulseResponse()
    {
        // As RunAsync with a 1 s sweep at -6 dB, 16 kHz, free tail of 5 s.
        int sr = 16000;
        // The level is linear gain, so -6 dB here is about 0.501.
        var sweep = Dsp.MakeSweep(20, 7900, 1, sr, Math.Pow(10, -6 / 20.0));
        // 16000 frames of sweep plus 80000 frames of tail give a cap of 96000.
        int maxFrames = sweep.Length + 5 * sr;
        var rec = new Recorder(2, sweep.Length, sr, -86, maxFrames, maxFrames);
        // Channel 0 arrives at 200 frames with an echo ratio of 0.25/0.5; channel 1 arrives at 260
        // with 0.1/0.4. The assertions below check exactly these delays and ratios.
        Driver.Feed(rec, new[] { Room(sweep, 200, 0.5f, 800, 0.25f), Room(sweep, 260, 0.4f, 800, 0.1f) }, maxFrames);
        Assert.True(rec.Done.Task.IsCompleted);
        Assert.True(rec.Frames < maxFrames); // stopped on the quiet, not the cap

        // Same call as in the Finish test, but -1.0 in place of null sets the peak to -1 dB, which
        // the last assertion checks.
        var ir = Dsp.Finish(Dsp.Deconvolve(sweep, rec.Ch, rec.Frames - sweep.Length), true, 60, 50, -1.0, sr);
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ir.wav");
        Dsp.WriteWav24(path, ir, sr);

        using var wav = new WaveFileReader(path);
        Assert.Equal(24, wav.WaveFormat.BitsPerSample);
        Assert.Equal(2, wav.WaveFormat.Channels);
        var frames = new List<float[]>();
        for (float[]? f; (f = wav.ReadNextSampleFrame()) != null;) frames.Add(f);
        // Turns NAudio's interleaved frames into one array per channel.
        var ch = Enumerable.Range(0, 2).Select(c => frames.Select(f => f[c]).ToArray()).ToArray();

        int d0 = ArgMax(ch[0]), d1 = ArgMax(ch[1]);
        // Trimming starts both channels at the earlier arrival, so the direct sound ends up no
        // later than its 200-frame delay.
        Assert.InRange(d0, 0, 200);
        // 260 - 200: both channels are trimmed from the same start, so the gap between them
        // survives.
        Assert.Equal(60, d1 - d0);
        Assert.Equal(0.5, ch[0][d0 + 800] / ch[0][d0], 2);
        Assert.Equal(0.25, ch[1][d1 + 800] / ch[1][d1], 2);
        Assert.Equal(Math.Pow(10, -1 / 20.0), ch.Max(c => c.Max(Math.Abs)), 4);
    }

    [Fact]
    public void TestSweep_ReportsEachInputsPeak()
    {
        var sweep = Dsp.MakeSweep(20, 400, 0.1, 1000, 0.5);
        var src = new SweepSource(sweep, 2, 1000);
        // Eight bytes per frame (two channels of 4-byte floats), with 10 frames more than the
        // sweep so the silence after it is read too.
        var bytes = new byte[(sweep.Length + 10) * 8];
        Assert.Equal(bytes.Length, src.Read(bytes, 0, bytes.Length));
        var played = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, played, 0, bytes.Length);
        for (int i = 0; i < sweep.Length + 10; i++)
        {
            float want = i < sweep.Length ? sweep[i] : 0f;
            Assert.Equal(want, played[2 * i]);
            Assert.Equal(want, played[2 * i + 1]);
        }
        // TakePeak gives the peak since the last take and then resets it, so the second call reads
        // 0.
        Assert.Equal(sweep.Max(Math.Abs), src.TakePeak());
        Assert.Equal(0f, src.TakePeak());

        // The sent sweep comes back at half level on input 1 and a tenth on input 2.
        var rec = new Recorder(2, sweep.Length, 1000, -86, sweep.Length + 500);
        Driver.Feed(rec, new[] { sweep.Select(s => s / 2).ToArray(), sweep.Select(s => s / 10).ToArray() }, 2000, 50);
        Assert.True(rec.Finished);
        Assert.Equal(sweep.Max(Math.Abs) / 2, rec.MaxPeaks[0], 5);
        Assert.Equal(sweep.Max(Math.Abs) / 10, rec.MaxPeaks[1], 5);
        Assert.Equal(rec.MaxPeaks, rec.TakePeaks());
        Assert.Equal(new float[2], rec.TakePeaks());
        // Taking the meter's peaks leaves the run's peaks for the report.
        Assert.Equal(sweep.Max(Math.Abs) / 2, rec.MaxPeaks[0], 5);
    }

    [Fact]
    public void Stop_EndsTheRunAndKeepsTheFirstError()
    {
        var rec = new Recorder(1, 1000, 1000, -60, 10000);
        // The second Finish has no message, so the first error must stay. Feeding afterwards must
        // add no frames.
        rec.Finish("No audio received from the ASIO driver.");
        rec.Finish();
        Driver.Feed(rec, new[] { new float[] { 1 } }, 256);
        Assert.True(rec.Done.Task.IsCompleted);
        Assert.Equal("No audio received from the ASIO driver.", rec.Error);
        Assert.Equal(0, rec.Frames);
        Assert.Empty(rec.Ch[0]);
    }

    [Fact]
    public void Recorder_StopsAQuarterSecondAfterQuiet_NotBeforeSweepPlusHalf_OrAtTheCap()
    {
        // 1 kHz, a 1000-frame sweep: quiet counts from 1500 frames, a hold of 250 frames.
        float[] Loud(int n) => Enumerable.Repeat(0.5f, n).ToArray();
        var quietLate = new Recorder(1, 1000, 1000, -60, 5000);
        Driver.Feed(quietLate, new[] { Loud(2000) }, 5000, 50);
        // The signal stays loud until frame 2000, then quiet holds for 250 frames: 2000 + 250.
        Assert.Equal(2250, quietLate.Frames);

        var quietAtOnce = new Recorder(1, 1000, 1000, -60, 5000);
        Driver.Feed(quietAtOnce, new[] { new float[0] }, 5000, 50);
        // Silent from the start, but quiet only counts from 1500, so 1500 + 250.
        Assert.Equal(1750, quietAtOnce.Frames);

        var neverQuiet = new Recorder(1, 1000, 1000, -60, 3000);
        Driver.Feed(neverQuiet, new[] { Loud(5000) }, 5000, 50);
        // Never quiet, so it stops at the 3000 cap, and reaching the cap is not an error.
        Assert.Equal(3000, neverQuiet.Frames);
        Assert.Null(neverQuiet.Error);
    }

    [Fact]
    public void Finish_SharesTheEarliestStart_FadesToZero_AndLeavesLevelWithoutNormalising()
    {
        var a = new float[] { 0, 0, 0, 0, 0, 0.8f, 0.4f, 0.2f, 0.1f, 0.1f };
        var b = new float[] { 0, 0, 0, 0.5f, 0.2f, 0.1f, 0.1f, 0.1f, 0.1f, 0.1f };
        // 40 dB below 0.8 is 0.008: b crosses at 3, so both start there. 2 ms at 1 kHz fades 2.
        var r = Dsp.Finish(new[] { a, b }, true, 40, 2, null, 1000);
        // Trimmed from index 3, this leaves 7 of 10 samples; the 2-frame fade scales the last two
        // by 0.5 and 0, so 0.1 becomes 0.05 and then 0.
        Assert.Equal(new float[] { 0, 0, 0.8f, 0.4f, 0.2f, 0.05f, 0 }, r[0]);
        Assert.Equal(0.5f, r[1][0]);
        Assert.Equal(0f, r[1][^1]);
        // A null level leaves the 0.8 peak unscaled.
        Assert.Equal(0.8f, Dsp.Peak(r));
        Assert.Equal(0.1f, a[^1]); // the input is untouched
    }

    [Fact]
    public void MakeSweep_HasTheLengthZeroEndsAndLevel()
    {
        var s = Dsp.MakeSweep(20, 20000, 0.5, 48000, 0.25);
        // 0.5 s at 48000 Hz.
        Assert.Equal(24000, s.Length);
        Assert.Equal(0f, s[0]);
        Assert.Equal(0f, s[^1]);
        Assert.Equal(0.25, s.Max(Math.Abs), 3);
    }
}
