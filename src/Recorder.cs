/*
 * Stores samples from an ASIO input callback in per-channel lists, tracks peaks for metering and
 * decides when the take ends. OnAudio runs on the driver's thread, while other code reads Frames,
 * LastPeak and TakePeaks and awaits Done. Finish completes the take only once: after input stays
 * quiet for a quarter second once the sweep plus half a second have passed, at maxFrames, or on an
 * exception, whose message goes to Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NAudio.Wave;

namespace IRCapture;

/// <summary>Collects per-channel interleaved input audio and stops a quarter second after the
/// input has gone quiet following the sweep (or at the safety limit).</summary>
public class Recorder
{
    public readonly List<float>[] Ch;
    private readonly int minFrames, holdFrames, maxFrames;
    private readonly float thr;
    private float[] buf;
    private int quiet;
    private readonly float[] peaks;
    private readonly float[] chPeak;
    private readonly float[] maxPeaks;

    public volatile int Frames;
    public volatile float LastPeak;
    public volatile bool Finished;
    public string Error;
    public readonly TaskCompletionSource<bool> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Recorder(int channels, int sweepLen, int sampleRate, double thresholdDb, int maxFrames,
        int capacity = -1)
    {
        this.maxFrames = maxFrames;
        peaks = new float[channels];
        chPeak = new float[channels];
        maxPeaks = new float[channels];
        // By default each list is preallocated to maxFrames, so Add does not resize during the
        // callback.
        Ch = Enumerable.Range(0, channels)
            .Select(_ => new List<float>(capacity < 0 ? maxFrames : capacity))
            .ToArray();
        // This converts dB to linear. For example, −60 dB gives 0.001.
        thr = (float)Math.Pow(10, thresholdDb / 20);
        // Silence is only checked after the sweep plus half a second. For example, 480000 + 24000
        // = 504000 frames at 48000 Hz.
        minFrames = sweepLen + sampleRate / 2;
        holdFrames = sampleRate / 4;
    }

    /// <summary>Per-channel peak since the last call (for the LED meter).</summary>
    public float[] TakePeaks()
    {
        // The lock is shared with OnAudio. Copying and then zeroing makes each call return the
        // peaks since the previous call.
        lock (peaks) { var p = (float[])peaks.Clone(); Array.Clear(peaks); return p; }
    }

    /// <summary>Per-channel peak seen so far (never reset).</summary>
    public float[] MaxPeaks => maxPeaks;

    public void Finish(string error = null)
    {
        // The check makes repeated calls no-ops, so Error keeps the first reason.
        if (Finished) return;
        Error = error;
        Finished = true;
        Done.TrySetResult(true);
    }

    public void OnAudio(object sender, AsioAudioAvailableEventArgs e)
    {
        if (Finished) return;
        try
        {
            int n = e.SamplesPerBuffer;
            int nCh = e.InputBuffers.Length;
            // The buffer is reused and only grows when a callback delivers more samples.
            if (buf == null || buf.Length < n * nCh) buf = new float[n * nCh];
            e.GetAsInterleavedSamples(buf);
            float p = 0;
            Array.Clear(chPeak);
            for (int i = 0; i < n; i++)
                for (int c = 0; c < nCh && c < Ch.Length; c++)
                {
                    float s = buf[i * nCh + c];
                    Ch[c].Add(s);
                    float a = Math.Abs(s);
                    if (a > p) p = a;
                    if (a > chPeak[c]) chPeak[c] = a;
                }
            lock (peaks)
                for (int c = 0; c < chPeak.Length; c++)
                {
                    if (chPeak[c] > peaks[c]) peaks[c] = chPeak[c];
                    if (chPeak[c] > maxPeaks[c]) maxPeaks[c] = chPeak[c];
                }
            Frames += n;
            LastPeak = p;
            if (Frames > minFrames)
            {
                // quiet adds up the frames of consecutive quiet buffers, and any louder buffer
                // resets it. For example, with 512-frame buffers at 48000 Hz, 24 buffers (12288
                // frames) pass holdFrames = 12000.
                quiet = p < thr ? quiet + n : 0;
                if (quiet >= holdFrames) { Finish(); return; }
            }
            // This is the safety limit, reached when the input never goes quiet.
            if (Frames >= maxFrames) Finish();
        }
        catch (Exception ex) { Finish(ex.Message); }
    }
}
