/*
 * Plays the precomputed sweep as 32-bit float, with the same sample on every output channel, and
 * then plays silence. Read also records the block's peak, which TakePeak returns and resets.
 */
using System;
using NAudio.Wave;

namespace IRCapture;

/// <summary>Streams a precomputed mono sweep to every output channel.</summary>
public class SweepSource : IWaveProvider
{
    private readonly float[] sweep;
    private readonly int ch;
    private int pos;
    private float peak;
    private readonly object lk = new();

    public WaveFormat WaveFormat { get; }

    public SweepSource(float[] sweep, int channels, int sampleRate)
    {
        this.sweep = sweep;
        ch = channels;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        // count is rounded down to whole frames, and the return value reports only the bytes
        // written.
        int frames = count / (4 * ch);
        var f = System.Runtime.InteropServices.MemoryMarshal
            .Cast<byte, float>(buffer.AsSpan(offset, frames * 4 * ch));
        float p = 0;
        for (int i = 0; i < frames; i++)
        {
            // Past the end of the sweep pos stops advancing, so silence continues.
            float s = pos < sweep.Length ? sweep[pos++] : 0f;
            p = Math.Max(p, Math.Abs(s));
            for (int c = 0; c < ch; c++) f[i * ch + c] = s;
        }
        // The lock is needed because TakePeak is called from another thread. The maximum builds up
        // until it is taken.
        lock (lk) peak = Math.Max(peak, p);
        return frames * 4 * ch;
    }

    public float TakePeak()
    {
        lock (lk) { float p = peak; peak = 0; return p; }
    }
}
