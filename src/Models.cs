using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace IRCapture;

/// <summary>
/// One entry in a device list: index + label.
/// </summary>
public record ChanItem(int Index, string Name)
{
    /// <summary>
    /// "index: name", or the index alone when there is no name.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Name) ? $"{Index}" : $"{Index}: {Name}";
}

/// <summary>
/// dB scale ruled along the foot of a level lamp: a tick for every dB from −96 to 0,
/// longer every 6 dB, longest at the labelled values, which get their number below.
/// </summary>
public class MeterScale : System.Windows.FrameworkElement
{
    /// <summary>
    /// Only values from −96 to 0 are ever drawn; any value outside that range gets no tick or
    /// label.
    /// </summary>
    static readonly int[] Labelled = { -96, -84, -72, -60, -48, -36, -24, -18, -12, -6, -3, 0 };
    static readonly System.Windows.Media.Typeface Face = new("Segoe UI");

    static readonly System.Windows.Media.Brush Cream = MakeBrush();
    /// <summary>
    /// Must stay after Cream, because static initializers run in declaration order and MakePen
    /// reads Cream.
    /// </summary>
    static readonly System.Windows.Media.Pen TickPen = MakePen();

    static System.Windows.Media.Brush MakeBrush()
    {
        var b = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 252, 234));
        // Frozen so the one static brush can be shared by every instance and thread.
        b.Freeze();
        return b;
    }
    static System.Windows.Media.Pen MakePen()
    {
        var p = new System.Windows.Media.Pen(Cream, 1);
        p.Freeze();
        return p;
    }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        double w = ActualWidth;
        if (w <= 0) return;
        // Worked example: with w = 94.8, px = 1, so −96 lands at −0.6 (clamped to 0.5) and 0 at
        // 95.4 (clamped to 94.3).
        double px = (w + 1.2) / 96;   // same −96 → −0.6 span as the lamp
        // Text is measured at the monitor's DPI so labels stay sharp and correctly sized.
        double ppd = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (int db = -96; db <= 0; db++)
        {
            // Clamped so the end ticks stay inside the control.
            double x = System.Math.Clamp((db - -96) * px - 0.6, 0.5, w - 0.5);
            bool labelled = System.Array.IndexOf(Labelled, db) >= 0;
            // Labelled ticks get 6, other multiples of 6 get 4, and the rest get 2; labels start
            // at y = 6, just under the longest tick.
            double h = labelled ? 6 : db % 6 == 0 ? 4 : 2;
            dc.DrawLine(TickPen, new System.Windows.Point(x, 0), new System.Windows.Point(x, h));
            if (!labelled) continue;
            var ft = new System.Windows.Media.FormattedText(
                db.ToString(System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight, Face, 10, Cream, ppd);
            // Labels are centred on their tick but kept inside the control; Max(0, …) keeps
            // Clamp's range valid when a label is wider than the control.
            dc.DrawText(ft, new System.Windows.Point(System.Math.Clamp(x - ft.Width / 2, 0, System.Math.Max(0, w - ft.Width)), 6));
        }
    }
}

public static class Util
{
    /// <summary>Splits a comma/semicolon list into trimmed, non-empty pieces.</summary>
    public static string[] Split(string? s) =>
        (s ?? "").Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
}

/// <summary>
/// Element values as an ItemsSource: splits the list string into its items.
/// ConvertBack returns DoNothing, so only editing the string writes the list.
/// </summary>
public class CsvConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// A non-string or null value gives an empty list.
    /// </summary>
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        Util.Split(value as string);
    /// <summary>
    /// A selection never writes back into the list string.
    /// </summary>
    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        System.Windows.Data.Binding.DoNothing;
}

public class NameElement : System.ComponentModel.INotifyPropertyChanged
{
    bool enabled;
    public bool Enabled
    {
        get => enabled;
        set { enabled = value; Raise(); }
    }
    string key = "";
    public string Key
    {
        get => key;
        set { key = value ?? ""; Raise(); }
    }
    string values = "";
    public string Values
    {
        get => values;
        // A new list can move Current to its first item.
        set { values = value ?? ""; Raise(); EnsureCurrent(); }
    }
    string current = "";
    public string Current
    {
        get => current;
        // Null or empty is ignored, so a cleared selection keeps the last value.
        set { if (string.IsNullOrEmpty(value)) return; current = value; Raise(); }
    }

    /// <summary>
    /// Keeps Current a member of Values: when it is no longer listed, it falls
    /// back to the first value.
    /// </summary>
    void EnsureCurrent()
    {
        var values = Util.Split(this.values);
        // An empty list leaves Current unchanged.
        if (values.Length > 0 && !System.Linq.Enumerable.Contains(values, current))
        {
            current = values[0];
            Raise(nameof(Current));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    void Raise([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}

/// <summary>
/// User settings, persisted as JSON in the roaming application data folder.
/// </summary>
public class AppSettings
{
    // Session
    public string Driver { get; set; } = "";
    public int SampleRate { get; set; } = 48000;
    public int PlayChannels { get; set; } = 1;
    public int RecordChannels { get; set; } = 2;
    public int FirstOutput { get; set; } = 1;               // 1-based ASIO output channel
    public int FirstInput { get; set; } = 1;                // 1-based ASIO input channel
    public int LevelDb { get; set; }                        // output level
    public double SweepSeconds { get; set; } = 5;
    public double StartHz { get; set; } = 20;
    public double EndHz { get; set; } = 20000;
    public double StopThresholdDb { get; set; } = -86;      // early-exit threshold
    public double MaxTailSeconds { get; set; } = 10;        // cap on post-sweep recording for reverb decay

    // Processing
    public bool IgnoreTail { get; set; } = false;           // take only the sweep, drop the decay
    public bool TrimStart { get; set; } = true;
    public double TrimStartDb { get; set; } = 60;
    public double FadeOutMs { get; set; } = 50;
    public string NormaliseTo { get; set; } = "-1.0 dB";

    // Output
    public bool AutoAdvance { get; set; } = true;
    public string OutputDir { get; set; } = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
    public string BaseName { get; set; } = "ir";

    // License
    public string LicenseKey { get; set; } = "";
    /// <summary>
    /// MinValue until a validation time has been stored.
    /// </summary>
    public DateTime LicenseValidatedUtc { get; set; } = DateTime.MinValue;

    // Expander states
    public bool ExpandAsio { get; set; } = true;
    public bool ExpandSweep { get; set; } = true;
    public bool ExpandRecording { get; set; } = true;

    // Name elements (per-element enabled + values + current)
    public List<NameElement> Elements { get; set; } = new()
    {
        new NameElement { Enabled = true,  Key = "type",    Values = "room, cave, theatre", Current = "room" },
        new NameElement { Enabled = true,  Key = "time",    Values = "1, 2, 4, 5, 10",      Current = "1" },
        new NameElement { Enabled = false, Key = "lpf",     Values = "3, 6, 10, 15, 20" },
        new NameElement { Enabled = false, Key = "hpf",     Values = "1, 2, 3, 4" },
        new NameElement { Enabled = false, Key = "damping", Values = "0, 1, 2, 3" },
    };

    static string FilePath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "IRCapture", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // "null" JSON gives null, and a null Elements makes the Count check throw; both
                // fall back to defaults.
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
                if (s != null)
                {
                    // Always exactly five elements; pad or trim.
                    while (s.Elements.Count < 5) s.Elements.Add(new NameElement());
                    // Save and the rest of the app can rely on exactly five entries.
                    if (s.Elements.Count > 5) s.Elements.RemoveRange(5, s.Elements.Count - 5);
                    return s;
                }
            }
        }
        catch { }
        // A missing, unreadable or invalid file all yield fresh defaults.
        return new AppSettings();
    }

    /// <summary>
    /// Write failures are swallowed, so settings may silently not persist.
    /// </summary>
    public void Save()
    {
        try
        {
            // This is a no-op when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
