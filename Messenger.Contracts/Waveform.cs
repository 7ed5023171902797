using System;
using System.Collections.Generic;
using System.Linq;

namespace Messenger.Contracts;

/// <summary>Architecture §4.2 waveform invariants: 64 max, ~56 target, each 0..100.</summary>
public static class Waveform
{
    /// <summary>Hard cap on bar count per the protocol contract.</summary>
    public const int MaxBars = 64;

    /// <summary>Recommended bar count per architecture defaults.</summary>
    public const int TargetBars = 56;

    /// <summary>Maximum amplitude value (per-bar normalized range).</summary>
    public const int MaxAmplitude = 100;

    // Silence floor 0.006 linear (≈ -44 dBFS); full-scale anchor 0.25 linear (≈ -12 dBFS).
    private const double SilenceFloor = 0.006;
    private static readonly double SilenceFloorDb = 20.0 * Math.Log10(SilenceFloor);
    private static readonly double FullScaleDb = 20.0 * Math.Log10(FullScale);
    private const double FullScale = 0.25;

    /// <summary>
    /// Downsamples raw PCM into the on-wire envelope using the per-bucket peak magnitude.
    /// dB conversion: 20 * log10(peak), mapped from the silence floor (≈ -44 dBFS)
    /// up to the full-scale anchor (≈ -12 dBFS) onto [0, 100].
    /// </summary>
    public static IReadOnlyList<int> Downsample(
        IReadOnlyList<double> samples,
        int bars = TargetBars)
    {
        // Out-of-range bar counts are clamped to 1..64 rather than rejected.
        bars = Math.Clamp(bars, 1, MaxBars);
        if (samples.Count == 0) { return Array.Empty<int>(); }

        var peakPerBar = new double[bars];
        for (var i = 0; i < bars; i++)
        {
            // The long cast keeps i * Count from overflowing int on long recordings. Buckets split
            // the samples evenly, and their remainders spread across them.
            var start = (int)((long)i * samples.Count / bars);
            var end = (int)((long)(i + 1) * samples.Count / bars);
            // When there are more bars than samples, a bucket can come out empty, so it takes the
            // one sample at start instead. Neighbouring bars may then repeat a sample.
            if (end <= start) { end = Math.Min(samples.Count, start + 1); }
            double peak = 0;
            for (var j = start; j < end; j++)
            {
                peak = Math.Max(peak, Math.Abs(samples[j]));
            }
            peakPerBar[i] = peak;
        }

        return [.. peakPerBar.Select(ToAmplitude)];
    }

    private static int ToAmplitude(double peak)
    {
        // The input is the per-bar peak magnitude. Non-finite values and
        // anything at or below the silence floor map to 0.
        peak = Math.Abs(peak);
        // NaN and infinity would otherwise reach Log10 and the int cast, so they map to 0 here.
        if (!double.IsFinite(peak) || peak <= SilenceFloor)
        {
            return 0;
        }

        // Levels above full scale saturate at 100.
        var db = 20.0 * Math.Log10(Math.Min(peak, FullScale));
        // Worked example: a peak of 0.05 gives about -26.0 dB. That is (-26.0 + 44.4) / 32.4 ≈
        // 0.57, which becomes 57. A peak of 0.25 or more gives 100.
        var normalized = Math.Clamp(
            (db - SilenceFloorDb) / (FullScaleDb - SilenceFloorDb),
            0.0,
            1.0);
        return (int)Math.Round(normalized * MaxAmplitude);
    }

    /// <summary>
    /// Expands a short waveform to <paramref name="minimumBars"/> bars (capped at
    /// <see cref="MaxBars"/>) by nearest-neighbour sampling; a single bar is
    /// repeated. Empty input or input already at the minimum is returned unchanged.
    /// </summary>
    public static IReadOnlyList<int> Densify(
        IReadOnlyList<int> samples,
        int minimumBars = TargetBars)
    {
        minimumBars = Math.Clamp(minimumBars, 1, MaxBars);
        // Input at or above the minimum comes back unclamped, as the same instance.
        if (samples.Count == 0 || samples.Count >= minimumBars)
        {
            return samples;
        }

        if (samples.Count == 1)
        {
            IReadOnlyList<int> single = [.. Enumerable.Repeat(Math.Clamp(samples[0], 0, MaxAmplitude), minimumBars)];
            return single;
        }

        var expanded = new int[minimumBars];
        for (var i = 0; i < minimumBars; i++)
        {
            // This takes the centre of each output slot. With 2 bars expanded to 4, the sources
            // are 0, 0, 1 and 1. The Min guards against rounding up to Count.
            var source = Math.Min(
                samples.Count - 1,
                (int)Math.Floor((i + 0.5) * samples.Count / minimumBars));
            expanded[i] = Math.Clamp(samples[source], 0, MaxAmplitude);
        }

        return expanded;
    }

    /// <summary>Validates a waveform is within spec (max count and amplitude range).</summary>
    public static bool IsValid(IReadOnlyList<int>? bars)
    {
        // A missing waveform counts as valid; only a present one is checked against the limits.
        if (bars is null)
        {
            return true;
        }

        return bars.Count <= MaxBars && bars.All(x => x >= 0 && x <= MaxAmplitude);
    }
}
