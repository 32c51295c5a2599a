/*
 * A WPF element that draws a horizontal dB meter from −96 to 0 dB in 96 segments. Each segment is
 * split into two sub-bars of 0.5 dB, and a peak-hold marker is drawn on top. The caller calls Push
 * once per update with a dB value. Push applies the rise, fall and hold behaviour and invalidates
 * the element, and OnRender repaints it from level and hold.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace IRCapture;

public class LedMeter : FrameworkElement
{
    public const int Segs = 96;
    public const double MinDb = -96, MaxDb = 0;
    public const double Gap = 1.2, SubGap = 0.5;
    private const double LevelFall = 3;

    /// <summary>
    /// A frozen brush is immutable, so one static instance can be shared by every meter.
    /// </summary>
    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
    private static readonly Brush Back = Frozen(Color.FromRgb(18, 18, 18));
    private static readonly Brush Green = Frozen(Color.FromRgb(40, 220, 60));
    private static readonly Brush GreenDim = Frozen(Color.FromArgb(45, 40, 220, 60));
    private static readonly Brush Yellow = Frozen(Color.FromRgb(240, 210, 30));
    private static readonly Brush YellowDim = Frozen(Color.FromArgb(45, 240, 210, 30));
    private static readonly Brush Red = Frozen(Color.FromRgb(240, 40, 40));
    private static readonly Brush RedDim = Frozen(Color.FromArgb(45, 240, 40, 40));

    private double level = -120, hold = -120;
    private int holdTicks;
    private const double HoldFall = 1.5;

    public void Push(double db)
    {
        // The level rises at once but falls at most 3 dB per Push. For example, level −10 followed
        // by a push of −40 gives −13.
        level = db > level ? db : Math.Max(db, level - LevelFall);
        // A new maximum is held for 20 further pushes. After that it falls 1.5 dB per push, but
        // never below level.
        if (db >= hold) { hold = db; holdTicks = 20; }
        else if (holdTicks > 0) holdTicks--;
        else hold = Math.Max(level, hold - HoldFall);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // s is the width of one segment after 114 px are left unused. n = 96/96/2 = 0.5 dB per
        // sub-bar.
        double s = (w - 114) / Segs, u = Math.Max(0.5, (s - SubGap) / 2), n = (MaxDb - MinDb) / Segs / 2;
        int res = Segs * 2;
        dc.DrawRectangle(Back, null, new Rect(0, 0, w, h));
        // The hold marker's sub-bar index is −1, which hides it, when hold is at or below MinDb.
        double holdPos = hold > MinDb ? Math.Min(res - 1, (hold - MinDb) / n) : -1;
        for (int i = 0; i < Segs; i++)
            for (int j = 0; j < 2; j++)
            {
                int p = i * 2 + j;
                double b = MinDb + p * n;
                bool on = level > b || p == (int)holdPos;
                // Sub-bars from −3 dB are red, from −12 dB yellow, and lower ones green. Sub-bars
                // that are off use the translucent variant.
                Brush brush = b >= -3 ? (on ? Red : RedDim) : b >= -12 ? (on ? Yellow : YellowDim) : (on ? Green : GreenDim);
                dc.DrawRectangle(brush, null, new Rect(i * (s + Gap) + j * (u + SubGap), 1, u, Math.Max(1, h - 2)));
            }
    }
}
