using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.Asio;

namespace IRCapture.Tests;

/// <summary>Plays the part of the ASIO driver and keeps the tests off the user's settings.</summary>
static class Driver
{
    /// <summary>
    /// On Linux the settings folder follows XDG_CONFIG_HOME; it must exist, or GetFolderPath
    /// returns "" and the file would land in the working folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempSettingsFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);

    /// <summary>
    /// Hands the recorder `frames` frames of the inputs (silence after their end) in Float32LSB
    /// buffers of `block` samples, one callback per block, as AsioOut does. 1000 frames in
    /// blocks of 256 make four callbacks.
    /// </summary>
    public static void Feed(Recorder r, float[][] inputs, int frames, int block = 256)
    {
        var bufs = inputs.Select(_ => Marshal.AllocHGlobal(block * 4)).ToArray();
        try
        {
            var e = new AsioAudioAvailableEventArgs(bufs, Array.Empty<IntPtr>(), block, AsioSampleType.Float32LSB);
            var tmp = new float[block];
            for (int pos = 0; pos < frames; pos += block)
            {
                for (int c = 0; c < inputs.Length; c++)
                {
                    for (int i = 0; i < block; i++)
                        tmp[i] = pos + i < inputs[c].Length ? inputs[c][pos + i] : 0f;
                    Marshal.Copy(tmp, 0, bufs[c], block);
                }
                r.OnAudio(null!, e);
            }
        }
        finally { foreach (var b in bufs) Marshal.FreeHGlobal(b); }
    }
}
