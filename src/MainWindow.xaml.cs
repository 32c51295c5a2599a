/*
 * Plays a sweep through an ASIO driver while recording the chosen inputs, then deconvolves the
 * recording into an impulse response, post-processes it and writes it as a 24-bit WAV named from a
 * base name plus optional name elements. The settings object S is bound to the UI, and ReadCombos
 * copies the combo selections into it before a driver refresh, a validation, a run and a save.
 * RunAsync hooks a Recorder to the driver's AudioAvailable event and awaits its Done task.
 * Stop_Click or the UpdateStatus watchdog can end that wait through Finish. The license state
 * limits channel counts, the tail length and the name elements, and ApplyLicenseUi reapplies these
 * limits when it changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NAudio.Wave;

namespace IRCapture
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor and used as the data context. It is saved on close and
        /// after each successful capture.
        /// </summary>
        readonly AppSettings S;
        /// <summary>
        /// Runs UpdateStatus every 50 ms, about 20 times a second, which feeds the meters and the
        /// file name preview.
        /// </summary>
        readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
        /// <summary>
        /// Restarted just before Play, so UpdateStatus can tell when no frames have arrived within
        /// 3 s of starting.
        /// </summary>
        readonly System.Diagnostics.Stopwatch clock = new();
        /// <summary>
        /// Both are non-null only while RunAsync is running a capture or test. Its finally block
        /// clears them.
        /// </summary>
        Recorder? rec; SweepSource? src;
        /// <summary>
        /// panelAsio is the driver instance opened for the control panel and is disposed before a
        /// capture opens its own. drvIns and drvOuts stay at 1 until LoadDriverInfo reads the real
        /// counts, and Validate checks against them.
        /// </summary>
        AsioOut? panelAsio; int drvIns = 1, drvOuts = 1, curRate = 48000;
        string[] inNames = Array.Empty<string>(), outNames = Array.Empty<string>();
        /// <summary>
        /// busy is true during RunAsync and stops combo rebuilds. uiLicensed records the license
        /// state last applied, so licTimer rebuilds the UI only when that state changes.
        /// </summary>
        readonly List<LedMeter> outMeters = new(), inMeters = new(); bool busy, uiLicensed;
        readonly System.Windows.Threading.DispatcherTimer licTimer = new() { Interval = TimeSpan.FromSeconds(60) };

        public MainWindow()
        {
            InitializeComponent();
            Title = $"Drarirel IR Capture - build {BuildInfo.Number}"; Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);
            S = AppSettings.Load();
            // Set before RefreshDrivers fills the channel combos, so a licensed user's saved 4
            // outputs are offered and kept rather than clamped to the free version's 1.
            LicenseManager.S = S;
            // Sets each element to its first value at startup, as Reset_Click does. An element
            // with no values keeps its Current.
            foreach (var n in S.Elements) { var v = Util.Split(n.Values); if (v.Length > 0) n.Current = v[0]; }
            LevelBox.ItemsSource = new[] { 0, -3, -6, -12, -18, -24 };
            double[] stops = { -12, -18, -24, -30, -36, -42, -48, -54, -60, -66, -72, -78, -86, -90, -96 };
            StopBox.ItemsSource = stops;
            // Snaps the saved threshold to the nearest stop: -50 is 2 away from -48 and 4 from
            // -54, so it becomes -48. On a tie the earlier entry wins, so -33 becomes -30.
            S.StopThresholdDb = stops.OrderBy(v => Math.Abs(v - S.StopThresholdDb)).First();
            var norms = new[] { "Off", "0.0 dB", "-0.1 dB", "-0.5 dB", "-1.0 dB", "-3.0 dB" };
            // An unknown saved string is replaced, so ParseNorm only ever sees one of these
            // entries.
            NormBox.ItemsSource = norms; if (!norms.Contains(S.NormaliseTo)) S.NormaliseTo = "-1.0 dB";
            RateBox.ItemsSource = new[] { 44100, 48000, 88200, 96000, 176400, 192000 };
            // A saved rate that is not in the list leaves no selection, so 48000 is used instead.
            RateBox.SelectedItem = S.SampleRate; if (RateBox.SelectedItem == null) RateBox.SelectedItem = 48000;
            ElementList.ItemsSource = S.Elements;
            Root.DataContext = S;
            // Selecting a driver here raises DriverBox_SelectionChanged, which reads the driver
            // and fills the channel combos.
            RefreshDrivers();
            timer.Tick += (_, _) => UpdateStatus(); timer.Start();
            LicenseManager.Changed += ApplyLicenseUi; ApplyLicenseUi();
            // Checks the license once a minute and rebuilds only if the result differs from what
            // the UI shows. If Changed has already run ApplyLicenseUi, the states match and
            // nothing is rebuilt twice.
            licTimer.Tick += async (_, _) => { await LicenseManager.AutoCheckAsync(); if (LicenseManager.IsLicensed != uiLicensed) ApplyLicenseUi(); };
            licTimer.Start();
            Loaded += async (_, _) => await StartupLicenseAsync();
            Closing += (_, _) =>
            {
                // ReadCombos runs before Save so the last combo choices are kept.
                panelAsio?.Dispose(); ReadCombos();
                S.Save();
            };
        }

        void RefreshDrivers()
        {
            // Any failure to list drivers is treated as having no drivers.
            string[] names; try { names = AsioOut.GetDriverNames(); } catch { names = Array.Empty<string>(); }
            DriverBox.ItemsSource = names;
            if (names.Length == 0) { StatusText.Text = "No ASIO drivers found."; return; }
            // Keeps the saved driver if it is still installed, otherwise picks the first one.
            DriverBox.SelectedItem = names.Contains(S.Driver) ? S.Driver : names[0];
        }
        void Refresh_Click(object s, RoutedEventArgs e) { ReadCombos(); RefreshDrivers(); }
        void DriverBox_SelectionChanged(object s, SelectionChangedEventArgs e) { LoadDriverInfo(); }
        void LoadDriverInfo()
        {
            // Saves the current channel choices into S before the combos are rebuilt, so FillPlay
            // and FillChan can select them again for the new driver.
            ReadCombos();
            if (DriverBox.SelectedItem is not string driver) return;
            try
            {
                // Opened only to read the channel counts and names, and disposed at the end of the
                // using block.
                using var a = new AsioOut(driver);
                drvIns = a.DriverInputChannelCount; drvOuts = a.DriverOutputChannelCount;
                // A name that cannot be read becomes an empty string, so ChanLabel shows just the
                // channel number.
                inNames = Enumerable.Range(0, drvIns).Select(i => Safe(() => a.AsioInputChannelName(i))).ToArray();
                outNames = Enumerable.Range(0, drvOuts).Select(i => Safe(() => a.AsioOutputChannelName(i))).ToArray();
            }
            catch (Exception ex) { StatusText.Text = "Cannot open driver: " + ex.Message; return; }
            FillPlay(); FillChan(FirstOutBox, outNames, S.FirstOutput);
            FillRec(); FillChan(FirstInBox, inNames, S.FirstInput);
            SetupMeters();
        }
        /// <summary>
        /// Ignores selection events raised before the window has loaded and during a run.
        /// </summary>
        void Channels_Changed(object s, SelectionChangedEventArgs e) { if (!IsLoaded || busy) return; ReadCombos(); SetupMeters(); }
        void SetupMeters()
        {
            // Adds one meter per channel. first is 1-based, so first - 1 + i is the zero-based
            // index into names for the tooltip.
            void Build(StackPanel p, List<LedMeter> list, int n, string[] names, int first, string kind)
            {
                p.Children.Clear(); list.Clear();
                for (int i = 0; i < n; i++)
                {
                    var m = new LedMeter { Height = 12, Margin = new Thickness(0, 2, 0, 2), ToolTip = kind + " " + ChanLabel(names, first - 1 + i) };
                    p.Children.Add(m); list.Add(m);
                }
            }
            Build(OutMeters, outMeters, S.PlayChannels, outNames, S.FirstOutput, "Sent: output");
            Build(InMeters, inMeters, S.RecordChannels, inNames, S.FirstInput, "Received: input");
        }
        /// <summary>
        /// "Off" or a blank string gives null, meaning no normalisation, and "-0.5 dB" gives -0.5.
        /// The invariant culture makes the decimal point parse in any locale.
        /// </summary>
        static double? ParseNorm(string t) => string.IsNullOrWhiteSpace(t) || t.StartsWith("Off", StringComparison.Ordinal) ? null : double.Parse(t.Replace("dB", "").Trim(), System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Values at or below 1e-6, which is -120 dB, return the -120 floor so the log of zero is
        /// never taken. For example, 0.5 gives about -6.0.
        /// </summary>
        static double ToDb(float lin) => lin > 1e-6f ? 20 * Math.Log10(lin) : -120;
        // The free version is limited to one output channel and two record
        // channels.
        void FillPlay() { int n = LicenseManager.IsLicensed ? drvOuts : Math.Min(1, drvOuts); Fill(PlayBox, n, Math.Min(S.PlayChannels, Math.Max(1, n))); }
        /// <summary>
        /// With a free license and an 8-input driver, a saved count of 6 offers 1 to 2 and selects
        /// 2. The wanted count is never below 1.
        /// </summary>
        void FillRec() { int n = LicenseManager.IsLicensed ? drvIns : Math.Min(2, drvIns); Fill(RecBox, n, Math.Min(S.RecordChannels, Math.Max(1, n))); }
        /// <summary>
        /// Called from the constructor, from LicenseManager.Changed and from licTimer. Without a
        /// license it writes the fixed 5 s tail and turns ignore-tail off, both in S and in the
        /// controls.
        /// </summary>
        void ApplyLicenseUi()
        {
            bool lic = LicenseManager.IsLicensed;
            uiLicensed = lic;
            ElementList.IsEnabled = lic; // no effect on the result while free
            AutoAdvanceBox.IsEnabled = lic;
            ElementsNote.Visibility = lic ? Visibility.Collapsed : Visibility.Visible;
            // Back in the free version: a fixed 5 s tail window.
            IgnoreTailBox.IsEnabled = lic;
            ResetBtn.IsEnabled = lic;
            if (!lic)
            {
                S.MaxTailSeconds = 5;
                MaxTailBox.Text = "5"; S.IgnoreTail = false; IgnoreTailBox.IsChecked = false;
            }
            UpdateTailUi();
            // Rebuilds the combos only when idle. ReadCombos runs first so the current choices
            // survive, clamped to the new limits, for example 4 outputs down to 1.
            if (!busy) { ReadCombos(); FillPlay(); FillRec(); SetupMeters(); }
        }
        async Task StartupLicenseAsync()
        {
            // With no stored key, the free dialog is shown and no validation takes place.
            if (string.IsNullOrWhiteSpace(S.LicenseKey))
            { new FreeDialog { Owner = this }.ShowDialog(); return; }
            if (LicenseManager.NeedsValidation) { StatusText.Text = "Validating license key"; await LicenseManager.AutoCheckAsync(); }
            // The busy check keeps a capture that started during validation from having its status
            // text overwritten.
            if (!busy) StatusText.Text = LicenseManager.IsLicensed ? "License found" : "No valid license, continuing as Free version";
        }
        /// <summary>
        /// The max tail can be edited only when licensed and when the tail is not ignored.
        /// </summary>
        void UpdateTailUi() { MaxTailBox.IsEnabled = LicenseManager.IsLicensed && IgnoreTailBox.IsChecked != true; }
        void Tail_Changed(object s, RoutedEventArgs e) => UpdateTailUi();
        void Reset_Click(object s, RoutedEventArgs e)
        {
            foreach (var n in S.Elements) { var v = Util.Split(n.Values); if (v.Length > 0) n.Current = v[0]; }
        }
        void About_Click(object s, RoutedEventArgs e) => new AboutWindow(S) { Owner = this }.ShowDialog();

        static string Safe(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
        /// <summary>
        /// idx is zero-based and the label is 1-based: idx 2 named "Mic" gives "3: Mic". An index
        /// out of range or a blank name gives just "3".
        /// </summary>
        static string ChanLabel(string[] names, int idx) { var n = idx >= 0 && idx < names.Length ? names[idx] : ""; return string.IsNullOrWhiteSpace(n) ? $"{idx + 1}" : $"{idx + 1}: {n}"; }

        static void FillChan(ComboBox c, string[] names, int want)
        {
            // A driver with no channels gets a single channel-1 placeholder, so a selection always
            // exists.
            var items = names.Select((n, i) => new ChanItem(i + 1, n)).ToList();
            if (items.Count == 0) items.Add(new ChanItem(1, ""));
            c.ItemsSource = items; c.SelectedItem = items.FirstOrDefault(x => x.Index == want) ?? items[0];
        }
        static void Fill(ComboBox c, int count, int want)
        {
            // Always offers at least the count 1, even when count is 0.
            var items = Enumerable.Range(1, Math.Max(1, count)).ToList();
            c.ItemsSource = items; c.SelectedItem = items.Contains(want) ? want : items[0];
        }
        /// <summary>
        /// Copies only selections of the expected type. A null selection leaves the value in S
        /// unchanged.
        /// </summary>
        void ReadCombos()
        {
            if (DriverBox.SelectedItem is string d) S.Driver = d;
            if (RateBox.SelectedItem is int r) S.SampleRate = r;
            if (PlayBox.SelectedItem is int pc) S.PlayChannels = pc;
            if (FirstOutBox.SelectedItem is ChanItem o) S.FirstOutput = o.Index;
            if (RecBox.SelectedItem is int rc) S.RecordChannels = rc;
            if (FirstInBox.SelectedItem is ChanItem ii) S.FirstInput = ii.Index;
        }
        void Panel_Click(object s, RoutedEventArgs e)
        {
            // Opens a new instance on each click and keeps it open until the next click, a capture
            // or closing the window. Any error, including having no driver selected, goes to the
            // status text.
            try { panelAsio?.Dispose(); panelAsio = new AsioOut((string)DriverBox.SelectedItem); panelAsio.ShowControlPanel(); }
            catch (Exception ex) { StatusText.Text = "Control panel: " + ex.Message; }
        }
        void Browse_Click(object s, RoutedEventArgs e)
        {
            var d = new OpenFolderDialog { InitialDirectory = S.OutputDir };
            if (d.ShowDialog() == true) { S.OutputDir = d.FolderName; OutputDirBox.Text = d.FolderName; }
        }
        /// <summary>
        /// Replaces invalid characters, trims, then turns spaces into '-'. For example, "Room A/1 "
        /// becomes "Room-A-1".
        /// </summary>
        static string Clean(string s) { foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '-'); return s.Trim().Replace(' ', '-'); }
        string BuildFileName()
        {
            var sb = new System.Text.StringBuilder(Clean(S.BaseName ?? ""));
            // The extra name elements are a premium feature: while free, only the
            // base name is used.
            foreach (var e in LicenseManager.IsLicensed ? S.Elements : new List<NameElement>())
            {
                if (!e.Enabled) continue;
                var vals = Util.Split(e.Values);
                // Current is used only if it is one of the listed values, otherwise the first
                // value or an empty string.
                var v = vals.Contains(e.Current?.Trim()) ? e.Current!.Trim() : vals.FirstOrDefault() ?? "";
                var k = (e.Key ?? "").Trim();
                if (v == "" && k == "") continue;
                // Appends a key-only, value-only or key-value segment: base "Amp", key "Mic" and
                // value "SM57" give "Amp_Mic-SM57".
                sb.Append('_').Append(Clean(k == "" ? v : v == "" ? k : k + "-" + v));
            }
            // With an empty base name the leading '_' is trimmed, and a fully empty name falls
            // back to "ir".
            var name = sb.ToString().TrimStart('_');
            return name.Length > 0 ? name : "ir";
        }
        /// <summary>
        /// Steps through the enabled elements like an odometer, with the last element changing
        /// fastest. With A{1,2} and B{x,y} at A=1, B=y, B wraps to x and A moves to 2, returning
        /// true. It returns false once every element has wrapped. A Current that is not in the list
        /// gives IndexOf -1, so the first value is chosen.
        /// </summary>
        bool Advance()
        {
            if (!LicenseManager.IsLicensed) return false;
            var es = S.Elements.Where(x => x.Enabled && Util.Split(x.Values).Length > 0).ToList();
            for (int i = es.Count - 1; i >= 0; i--)
            {
                var vals = Util.Split(es[i].Values);
                int p = Array.IndexOf(vals, es[i].Current.Trim());
                if (p + 1 < vals.Length) { es[i].Current = vals[p + 1]; return true; }
                es[i].Current = vals[0];
            }
            return false;
        }
        string UniquePath()
        {
            var name = BuildFileName(); var p = Path.Combine(S.OutputDir, name + ".wav"); int n = 1;
            // Appends _1, _2 and so on until the path is unused: if "ir.wav" exists, "ir_1.wav" is
            // tried.
            while (File.Exists(p)) { p = Path.Combine(S.OutputDir, $"{name}_{n}.wav"); n++; }
            return p;
        }

        /// <summary>
        /// Returns the first problem found, or null. It reads S, so ReadCombos must run first. For
        /// example, first output 3 with 2 play channels needs 3 - 1 + 2 = 4 driver outputs.
        /// </summary>
        string? Validate()
        {
            if (DriverBox.SelectedItem is not string) return "Choose an ASIO driver.";
            if (S.FirstOutput - 1 + S.PlayChannels > drvOuts) return "Play channels + first output exceeds the driver's outputs.";
            if (S.FirstInput - 1 + S.RecordChannels > drvIns) return "Record channels + first input exceeds the driver's inputs.";
            if (!LicenseManager.IsLicensed && S.PlayChannels > 1) return "The free version is limited to one output channel.";
            if (!LicenseManager.IsLicensed && S.RecordChannels > 2) return "The free version is limited to two record channels.";
            if (S.SweepSeconds < 0.5 || S.SweepSeconds > 120) return "Sweep length must be 0.5 to 120 s.";
            // At 48000 Hz the end frequency must be below 24000.
            if (S.StartHz < 1 || S.EndHz <= S.StartHz || S.EndHz >= S.SampleRate / 2.0) return "Need 1 Hz <= start < end < Nyquist.";
            if (!S.IgnoreTail && (S.MaxTailSeconds < 0.5 || S.MaxTailSeconds > 120)) return "Max tail must be 0.5 to 120 s.";
            if (S.FadeOutMs < 0) return "Fade out cannot be negative.";
            if (string.IsNullOrWhiteSpace(S.OutputDir)) return "Choose an output folder.";
            return null;
        }
        async void Capture_Click(object s, RoutedEventArgs e) => await RunAsync(false);
        async void Test_Click(object s, RoutedEventArgs e) => await RunAsync(true);

        async Task RunAsync(bool test)
        {
            if (busy) return; ReadCombos();
            var err = Validate(); if (err != null) { StatusText.Text = err; return; }
            busy = true;
            SettingsPanel.IsEnabled = false; CaptureBtn.IsEnabled = TestBtn.IsEnabled = false; StopBtn.IsEnabled = true;
            // Closes the control panel instance so the capture can open the driver itself.
            panelAsio?.Dispose(); panelAsio = null;
            AsioOut? asio = null;
            try
            {
                curRate = S.SampleRate;
                var sweep = Dsp.MakeSweep(S.StartHz, S.EndHz, S.SweepSeconds, curRate, Math.Pow(10, S.LevelDb / 20.0));
                // Ignoring the tail lets a licensed capture run up to 10 minutes past the sweep.
                bool extended = !test && LicenseManager.IsLicensed && S.IgnoreTail;
                // Sets how long the recording may run: the sweep plus 600 s when extended, plus
                // 0.5 s for a test, plus MaxTailSeconds when licensed, or plus 5 s when free. A
                // free 10 s sweep at 48000 Hz allows 480000 + 240000 = 720000 frames.
                int maxFrames = extended ? sweep.Length + 600 * curRate : sweep.Length + (int)((test ? 0.5 : LicenseManager.IsLicensed ? S.MaxTailSeconds : 5.0) * curRate);
                // The lists' starting capacity: outside the extended mode simply maxFrames; in it,
                // 30 s past the sweep.
                int capacity = extended ? sweep.Length + 30 * curRate : maxFrames;
                rec = new Recorder(S.RecordChannels, sweep.Length, curRate, S.StopThresholdDb, maxFrames, capacity);
                // The settings hold 1-based channel numbers, and the driver offsets are
                // zero-based.
                asio = new AsioOut(S.Driver)
                {
                    ChannelOffset = S.FirstOutput - 1,
                    InputChannelOffset = S.FirstInput - 1
                };
                asio.AudioAvailable += rec.OnAudio;
                src = new SweepSource(sweep, S.PlayChannels, curRate);
                SetupMeters();
                // The clock is restarted just before Play, so the 3 s no-audio check counts from
                // the start of playback.
                asio.InitRecordAndPlayback(src, S.RecordChannels, curRate); clock.Restart(); asio.Play();
                await rec.Done.Task;
                // Errors while stopping are ignored so the recorded data is still handled.
                try { asio.Stop(); } catch { }
                // A message passed to Finish, such as the one from the UpdateStatus watchdog,
                // becomes the failure status.
                if (rec.Error != null) throw new Exception(rec.Error);
                if (test)
                {
                    // One pass: sustained peaks per input channel, no files, no settings change.
                    var sb = new System.Text.StringBuilder($"Sweep test finished (nothing saved). Sent at {S.LevelDb} dB. Received peaks: ");
                    var pk = rec.MaxPeaks; float topLin = 0;
                    for (int c = 0; c < pk.Length; c++) { sb.Append($"[{ChanLabel(inNames, S.FirstInput - 1 + c)}] {ToDb(pk[c]):F1} dBFS   "); topLin = Math.Max(topLin, pk[c]); }
                    // A peak of 0.99 linear, about -0.09 dBFS, counts as clipping. Otherwise a
                    // peak below -60 dBFS gives the low-signal warning.
                    if (topLin >= 0.99f) sb.Append("\nWARNING: input is clipping - lower the sweep level or the input gain.");
                    else if (ToDb(topLin) < -60) sb.Append("\nVery little signal received - check routing, gain and the first input / output selection.");
                    StatusText.Text = sb.ToString();
                    return;
                }

                // The response length is the number of frames recorded past the sweep, and fewer
                // than 64 is rejected.
                int irLen = rec.Frames - sweep.Length;
                if (irLen < 64) throw new Exception("Recording too short to contain an impulse response.");
                StatusText.Text = "Processing...";
                var r = rec; var nd = ParseNorm(S.NormaliseTo);
                // Deconvolution and finishing run off the UI thread, on the local copy r rather
                // than on the field that finally clears.
                var outs = await Task.Run(() => Dsp.Finish(Dsp.Deconvolve(sweep, r.Ch, irLen), S.TrimStart, S.TrimStartDb, S.FadeOutMs, nd, curRate));
                Directory.CreateDirectory(S.OutputDir);
                var path = UniquePath(); Dsp.WriteWav24(path, outs, curRate);
                var peak = Dsp.Peak(outs);
                StatusText.Text = $"Saved {path}\n{outs.Length} ch, {outs[0].Length / (double)curRate:F2} s, peak {(20 * Math.Log10(Math.Max(peak, 1e-9))):F1} dBFS";
                // Advances only after a successful save. A false result means every element has
                // wrapped.
                if (S.AutoAdvance && LicenseManager.IsLicensed && !Advance()) StatusText.Text += "\nSequence complete - all elements have wrapped back to their first value.";
                // Saves so the advanced element values are kept.
                S.Save();
            }
            catch (Exception ex) { StatusText.Text = "Capture failed: " + ex.Message; }
            finally
            {
                // asio is created after rec is assigned, so rec is set whenever asio is. The
                // handler is removed before disposing.
                if (asio != null) { asio.AudioAvailable -= rec!.OnAudio; try { asio.Dispose(); } catch { } }
                rec = null; src = null;
                busy = false;
                SettingsPanel.IsEnabled = true; CaptureBtn.IsEnabled = TestBtn.IsEnabled = true; StopBtn.IsEnabled = false;
            }
        }
        /// <summary>
        /// Ends the recording with no error, so whatever was captured is processed as usual.
        /// </summary>
        void Stop_Click(object s, RoutedEventArgs e) => rec?.Finish(null);

        void UpdateStatus()
        {
            PreviewText.Text = BuildFileName() + ".wav";

            // Takes local copies, since RunAsync sets the fields to null when it ends.
            var r = rec; var so = src;
            bool active = r != null && !r.Finished;
            var peaks = active ? r!.TakePeaks() : null;
            // A single output level feeds every output meter.
            double outDb = active && so != null ? ToDb(so.TakePeak()) : -120;
            foreach (var m in outMeters) m.Push(outDb);
            for (int i = 0; i < inMeters.Count; i++)
                inMeters[i].Push(peaks != null && i < peaks.Length ? ToDb(peaks[i]) : -120);
            if (active)
            {
                var peak = r!.LastPeak;
                StatusText.Text = $"Recording... {r.Frames / (double)curRate:F1} s    input peak {(peak > 0 ? 20 * Math.Log10(peak) : -120):F1} dBFS";
                // Ends the run with an error if no frames have arrived within 3 s of Play.
                if (clock.Elapsed.TotalSeconds > 3 && r.Frames == 0) r.Finish("No audio received from the ASIO driver.");
            }
        }
    }
}
