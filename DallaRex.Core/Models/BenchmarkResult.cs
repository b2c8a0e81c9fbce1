using System;

namespace DallaRex.Core.Models;

/// <summary>
/// Rezultatul unui test de performanță (Benchmark).
/// </summary>
public class BenchmarkResult
{
    /// <summary>Scor performanță CPU.</summary>
    public double CpuScore { get; set; }

    /// <summary>Throughput RAM în MB/s.</summary>
    public double RamThroughputMbS { get; set; }

    /// <summary>Latență RAM în nanosecunde (ns).</summary>
    public double RamLatencyNs { get; set; }

    /// <summary>Rată transfer disk secvențial citire (MB/s).</summary>
    public double DiskSeqReadMbS { get; set; }

    /// <summary>Rată transfer disk secvențial scriere (MB/s).</summary>
    public double DiskSeqWriteMbS { get; set; }

    /// <summary>Timp boot Windows (secunde).</summary>
    public double BootTimeSeconds { get; set; }

    /// <summary>Memorie utilizată Idle în MB.</summary>
    public double MemoryIdleUsageMb { get; set; }

    /// <summary>Număr procese active în sistem.</summary>
    public int RunningProcessesCount { get; set; }

    /// <summary>Data/Ora benchmark-ului.</summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>Etichetă testare: "Before" / "After" / "Current".</summary>
    public string RunLabel { get; set; } = "Current";
}

/// <summary>
/// Comparație performanță înainte și după optimizare.
/// </summary>
public class BenchmarkComparison
{
    public BenchmarkResult? Before { get; set; }
    public BenchmarkResult? After { get; set; }

    /// <summary>
    /// CPU uses "%" as its unit. The absolute part and the percent part are both shown with a
    /// percent sign.
    /// </summary>
    public string CpuChangeFormatted => FormatDelta(Before?.CpuScore, After?.CpuScore, "%");
    public string RamChangeFormatted => FormatDelta(Before?.RamThroughputMbS, After?.RamThroughputMbS, " MB/s");
    /// <summary>
    /// Disk change is based on sequential write speed only, not on read speed.
    /// </summary>
    public string DiskChangeFormatted => FormatDelta(Before?.DiskSeqWriteMbS, After?.DiskSeqWriteMbS, " MB/s");
    public string BootTimeChangeFormatted => FormatTimeDelta(Before?.BootTimeSeconds, After?.BootTimeSeconds);

    private static string FormatDelta(double? before, double? after, string unit)
    {
        // Returns "N/A" when either side is missing, or when Before is zero or negative, so the
        // percentage never divides by zero.
        if (!before.HasValue || !after.HasValue || before.Value <= 0) return "N/A";
        double diff = after.Value - before.Value;
        double percent = (diff / before.Value) * 100.0;
        // For example, Before 200 and After 250 give "200.0 → 250.0 (+50.0 MB/s / +25.0%)". A zero
        // change prints as "0".
        return $"{before.Value:F1} → {after.Value:F1} ({diff:+0.0;-0.0;0}{unit} / {percent:+0.0;-0.0;0}%)";
    }

    private static string FormatTimeDelta(double? before, double? after)
    {
        // Both times must be positive. A negative diff means the boot became faster.
        if (!before.HasValue || !after.HasValue || before.Value <= 0 || after.Value <= 0) return "N/A";
        double diff = after.Value - before.Value;
        return $"{before.Value:F1}s → {after.Value:F1}s ({diff:+0.0;-0.0;0}s)";
    }
}
