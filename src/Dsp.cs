/*
 * Holds the signal chain for an impulse response measurement. MakeSweep builds the exponential
 * sine sweep that is played. Deconvolve divides each recorded channel's spectrum by the sweep's
 * spectrum, using the private radix-2 FFT, to get one impulse response per channel. Finish then
 * trims the common onset, fades the tail and normalises, using Peak. WriteWav24 stores the result
 * as interleaved 24-bit PCM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;

namespace IRCapture;

public static class Dsp
{
    /// <summary>Logarithmic sine sweep f1→f2 with smooth fade in/out at the given level.</summary>
    public static float[] MakeSweep(double f1, double f2, double seconds, int sr, double level)
    {
        int n = (int)Math.Round(seconds * sr);
        // The phase 2π·f1·T/r·(e^(t·r/T) − 1) makes the frequency f1·e^(t·r/T), which runs from f1
        // at t=0 to f2 at t=T. For example, 20 Hz to 20 kHz gives r = ln 1000 ≈ 6.91.
        double r = Math.Log(f2 / f1);
        var s = new float[n];
        // The fades last 10 ms, capped at half the sweep. At 48000 Hz that is 480 samples.
        int fade = Math.Min(n / 2, sr / 100);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / sr;
            double v = Math.Sin(2 * Math.PI * f1 * seconds / r * (Math.Exp(t / seconds * r) - 1)) * level;
            if (i < fade) v *= 0.5 * (1 - Math.Cos(Math.PI * i / fade));
            int k = n - 1 - i;
            // k counts samples from the end, so this raised cosine mirrors the fade-in.
            if (k < fade) v *= 0.5 * (1 - Math.Cos(Math.PI * k / fade));
            s[i] = (float)v;
        }
        return s;
    }

    /// <summary>Regularised spectral division: IR = IFFT(Y * conj(X) / (|X|^2 + ε)).</summary>
    public static float[][] Deconvolve(float[] sweep, List<float>[] rec, int irLen)
    {
        int n1 = sweep.Length;
        // Every channel must hold at least rec[0].Count samples.
        int n2 = rec[0].Count;
        // N is a power of two, which the FFT needs, and at least n1+n2, so the circular product
        // does not wrap. For example, 480000+600000 gives N = 2097152.
        int N = 1;
        while (N < n2 + n1) N <<= 1;
        var xr = new double[N];
        var xi = new double[N];
        for (int i = 0; i < n1; i++) xr[i] = sweep[i];
        FFT(xr, xi, false);
        double maxP = 0;
        for (int i = 0; i < N; i++) maxP = Math.Max(maxP, xr[i] * xr[i] + xi[i] * xi[i]);
        // The regulariser keeps the denominator above zero where the sweep has no energy, outside
        // f1..f2, which limits the gain there.
        double eps = maxP * 1e-5; // -50 dB; relative regulariser, no output level assumed

        var ir = new float[rec.Length][];
        for (int c = 0; c < rec.Length; c++)
        {
            var yr = new double[N];
            var yi = new double[N];
            var a = rec[c];
            for (int i = 0; i < n2; i++) yr[i] = a[i];
            FFT(yr, yi, false);
            for (int i = 0; i < N; i++)
            {
                double ar = yr[i], ai = yi[i];
                double den = xr[i] * xr[i] + xi[i] * xi[i] + eps;
                // (ar + i·ai)(xr − i·xi) gives the real part ar·xr + ai·xi and the imaginary part
                // ai·xr − ar·xi.
                yr[i] = (ar * xr[i] + ai * xi[i]) / den;
                yi[i] = (ai * xr[i] - ar * xi[i]) / den;
            }
            FFT(yr, yi, true);
            var o = new float[irLen];
            // Only the first irLen samples are kept, so irLen must not exceed N.
            for (int i = 0; i < irLen; i++) o[i] = (float)yr[i];
            ir[c] = o;
        }
        return ir;
    }

    /// <summary>Optional onset trim, fade-out and normalisation.</summary>
    public static float[][] Finish(float[][] ir, bool trim, double trimDb, double fadeMs,
        double? normaliseDb, int sr)
    {
        int len = ir[0].Length;
        int start = 0;
        float peak = Peak(ir);
        if (trim && peak > 0)
        {
            // For example, trimDb = 60 sets the threshold at peak × 0.001.
            float thr = peak * (float)Math.Pow(10, -trimDb / 20);
            int best = len;
            foreach (var c in ir)
            {
                // best only shrinks, so all channels are cut at the earliest onset found in any of
                // them, which keeps them aligned.
                for (int i = 0; i < best; i++)
                    if (Math.Abs(c[i]) >= thr) { best = i; break; }
            }
            // When no sample reaches the threshold, nothing is trimmed.
            start = best < len ? best : 0;
        }
        // Range slicing copies each array, so the fade and gain below leave the caller's arrays
        // unchanged.
        var cut = ir.Select(c => c[start..]).ToArray();
        // For example, 50 ms at 48000 Hz is 2400 samples.
        int fadeN = Math.Min(cut[0].Length, (int)Math.Round(fadeMs * sr / 1000));
        if (fadeN > 0)
            foreach (var c in cut)
                for (int i = 0; i < fadeN; i++)
                    c[c.Length - fadeN + i] *= (float)(0.5 * (1 + Math.Cos(Math.PI * (i + 1) / fadeN)));
        peak = Peak(cut);
        if (normaliseDb is { } td && peak > 0)
        {
            // The gain makes the peak after the fade equal td dBFS. For example, −1 dB gives k =
            // 0.891/peak.
            float k = (float)Math.Pow(10, td / 20) / peak;
            foreach (var c in cut)
                for (int i = 0; i < c.Length; i++) c[i] *= k;
        }
        return cut;
    }

    public static float Peak(float[][] a)
    {
        float m = 0;
        foreach (var c in a) foreach (var s in c) m = Math.Max(m, Math.Abs(s));
        return m;
    }

    public static void WriteWav24(string path, float[][] ch, int sr)
    {
        int nCh = ch.Length, len = ch[0].Length;
        using var w = new WaveFileWriter(path, new WaveFormat(sr, 24, nCh));
        var b = new byte[len * nCh * 3];
        int o = 0;
        for (int i = 0; i < len; i++)
            for (int c = 0; c < nCh; c++)
            {
                // Clamping keeps v within ±(2^23 − 1), the signed 24-bit range.
                int v = (int)Math.Round(Math.Clamp(ch[c][i], -1f, 1f) * 8388607.0);
                // The three low bytes are written least significant first, which is little-endian
                // two's complement.
                b[o++] = (byte)v;
                b[o++] = (byte)(v >> 8);
                b[o++] = (byte)(v >> 16);
            }
        w.Write(b, 0, b.Length);
    }

    private static void FFT(double[] re, double[] im, bool inverse)
    {
        int n = re.Length;
        // This bit-reversal permutation reorders the input, so the butterflies below can work in
        // place.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            // A positive angle gives the inverse transform.
            double ang = 2 * Math.PI / len * (inverse ? 1 : -1);
            double wr = Math.Cos(ang), wi = Math.Sin(ang);
            int half = len / 2;
            for (int i = 0; i < n; i += len)
            {
                double cr = 1, ci = 0;
                for (int k = 0; k < half; k++)
                {
                    int a = i + k, b = a + half;
                    double tr = re[b] * cr - im[b] * ci;
                    double ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                    // The twiddle factor advances by a complex multiplication instead of calling
                    // Cos and Sin for each k.
                    double t = cr * wr - ci * wi;
                    ci = cr * wi + ci * wr;
                    cr = t;
                }
            }
        }
        // Scaling by 1/n makes an inverse after a forward transform return the input.
        if (inverse)
            for (int i = 0; i < n; i++) { re[i] /= n; im[i] /= n; }
    }
}
