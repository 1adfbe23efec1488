/*
 * Keeps CPU, disk and memory usage as percentages and refreshes them on a background loop. The
 * constructor takes the first disk and memory samples at once, and the first CPU sample too on
 * Windows, then starts Processing on a TaskPool. Processing samples again every periodMs and
 * raises Tick after each refresh. On Unix, CPU comes from the change in this process's processor
 * time and memory from `free -m`. On Windows, both come from wmic. Dispose cancels the pool and
 * waits for the loop to finish.
 */
using System.IO;
using System.Diagnostics;

namespace Braritro.Shared;

public class SystemMonitoring : IDisposable
{
    /// <summary>
    /// Wait in milliseconds between samples, and also the length of each Unix CPU measuring window.
    /// </summary>
    private readonly int periodMs;
    private readonly bool isUnix;

    /// <summary>
    /// Memory figures in megabytes: the Windows path converts kilobytes, and the Unix path reads
    /// `free -m`. An instance with all zeros stands for a failed read.
    /// </summary>
    private class MemoryMetrics
    {
        public double Total;
        public double Used;
        public double Free;
    }

    /// <summary>
    /// Check if the current operating system is Unix based
    /// </summary>
    public static bool IsUnix()
    {
        return Environment.OSVersion.Platform == PlatformID.Unix;
    }

    private readonly TaskPool backgroundProcessors = new();

    public SystemMonitoring(int periodMs = 3000)
    {
        this.periodMs = periodMs;
        this.isUnix = IsUnix();

        DiskUsage = GetDiskUsage();
        MemoryUsage = GetMemoryUsage();

        // On Unix CPUUsage stays 0 until the first loop pass, because it needs two processor-time
        // snapshots taken one period apart.
        if (!isUnix)
        {
            CPUUsage = GetWindowsCPUUsage();
        }

        // Background measure task
        backgroundProcessors.Run(Processing);
    }

    /// <summary>
    /// CPU Usage in percentage (if on windows OS, it's a percentage across all cores available)
    /// </summary>
    public double CPUUsage { get; private set; }
    /// <summary>
    /// Percentage of used space summed over every ready fixed drive.
    /// </summary>
    public double DiskUsage { get; private set; }
    /// <summary>
    /// Used memory as a percentage of total memory, or 0 when the total could not be read.
    /// </summary>
    public double MemoryUsage { get; private set; }

    /// <summary>
    /// Raised on the pool's background thread after each refresh, never from the constructor.
    /// </summary>
    public event EventHandler? Tick;

    private async Task Processing(ITaskPool pool)
    {
        var startTime = DateTime.UtcNow;
        // On Windows the snapshot is skipped and 0 is used, since that path asks wmic for load
        // directly.
        var startCpuUsage = isUnix ? GetUnixProcessorTimeSnapshot() : 0.0;
        // The constructor has just sampled, so the first sample here waits a period; a sample over
        // almost no time would divide coarse processor-time ticks by nearly zero.
        await pool.DelayAsync(periodMs).ConfigureAwait(false);
        while (pool.Active)
        {
            var endCpuUsage = isUnix ? GetUnixProcessorTimeSnapshot() : 0.0;
            var cpuUsedMs = isUnix ? endCpuUsage - startCpuUsage : 0.0;
            var timeMilliseconds = (DateTime.UtcNow - startTime).TotalMilliseconds;
            
            // On Windows timeMilliseconds is also positive, but isUnix is false, so the else branch
            // queries wmic instead.
            if (timeMilliseconds > 0 && isUnix)
            {
                var cpuCores = Environment.ProcessorCount;
                if (cpuCores > 0)
                {
                    // Processor milliseconds used, divided by the milliseconds all cores could
                    // have supplied. With 1500 ms used on 4 cores over 3000 ms: 1500 / 12000 =
                    // 0.125, so CPUUsage is 12.5.
                    var cpuUsageTotal = cpuUsedMs / (cpuCores * timeMilliseconds);
                    CPUUsage = 100.0 * cpuUsageTotal;
                }
            }
            else
            {
                CPUUsage = GetWindowsCPUUsage();
            }
            DiskUsage = GetDiskUsage();
            MemoryUsage = GetMemoryUsage();
            // The window restarts only after the disk and memory queries, so the time they take is
            // not counted in the next CPU measurement.
            startTime = DateTime.UtcNow;
            startCpuUsage = isUnix ? GetUnixProcessorTimeSnapshot() : 0.0;

            Tick?.Invoke(this, EventArgs.Empty);
            await pool.DelayAsync(periodMs).ConfigureAwait(false);
        }
    }

    private double GetMemoryUsage()
    {
        var metrics = GetMemoryMetrics();
        // Guarding on Total keeps a failed read, which gives all zeros, from dividing by zero; it
        // yields 0 instead.
        return metrics.Total > 0 ? 100.0 * metrics.Used / metrics.Total : 0;
    }

    /// <summary>
    /// Total processor time of the current process only, not of the whole machine.
    /// </summary>
    private static double GetUnixProcessorTimeSnapshot()
    {
        using var process = Process.GetCurrentProcess();
        return process.TotalProcessorTime.TotalMilliseconds;
    }

    private static double GetWindowsCPUUsage()
    {
        string? results = null;
        var cpuUsageInfo = new ProcessStartInfo
        {
            FileName = "wmic",
            Arguments = "CPU get Name,LoadPercentage /Value",
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };

        try
        {
            using (var process = Process.Start(cpuUsageInfo))
            {
                results = process?.StandardOutput.ReadToEnd();
            }

            try
            {
                if (results != null)
                {
                    // Takes the first line of the trimmed output and parses the text after its
                    // '='. Any missing line, missing value or bad number is caught, and the method
                    // returns 0.
                    return double.Parse(results.Trim().Split("\n")[0].Split("=", StringSplitOptions.RemoveEmptyEntries)[1]);
                }
            }
            catch { }
        }
        catch (Exception)
        {
        }

        return 0.0;
    }

    /// <summary>
    /// Drives that are not ready or not fixed, such as removable or network drives, are left out of
    /// both sums.
    /// </summary>
    private static double GetDiskUsage()
    {
        var totalSize = 0.0;
        var totalFreeSpace = 0.0;

        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType == DriveType.Fixed && drive.IsReady)
            {
                totalSize += drive.TotalSize;
                totalFreeSpace += drive.AvailableFreeSpace;
            }
        }

        var totalUsedSpace = totalSize - totalFreeSpace;
        // With no ready fixed drive the total is 0, and the method reports 100 rather than
        // dividing by zero.
        return totalSize > 0 ? 100 * totalUsedSpace / totalSize : 100;
    }

    private MemoryMetrics GetMemoryMetrics()
    {
        if (isUnix)
        {
            return GetUnixMetrics();
        }

        return GetWindowsMetrics();
    }

    private static MemoryMetrics GetWindowsMetrics()
    {
        string? results = null;
        var ramUsageInfo = new ProcessStartInfo
        {
            FileName = "wmic",
            Arguments = "OS get FreePhysicalMemory,TotalVisibleMemorySize /Value",
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        try
        {
            using (var process = Process.Start(ramUsageInfo))
            {
                results = process?.StandardOutput.ReadToEnd();
            }

            try
            {
                if (results != null)
                {
                    // The free-memory value is read from the first line and the total from the
                    // second.
                    var resultsParsed = results.Trim().Split("\n");
                    var freeMemoryParsed = resultsParsed[0].Split("=", StringSplitOptions.RemoveEmptyEntries);
                    var totalMemoryParsed = resultsParsed[1].Split("=", StringSplitOptions.RemoveEmptyEntries);

                    var metrics = new MemoryMetrics()
                    {
                        Total = Math.Round(double.Parse(totalMemoryParsed[1]) / 1024, 0),
                        Free = Math.Round(double.Parse(freeMemoryParsed[1]) / 1024, 0),
                    };
                    // Used is derived from the two rounded values rather than read from the
                    // output.
                    metrics.Used = metrics.Total - metrics.Free;
                    return metrics;
                }
            }
            catch { }
        }
        catch (Exception)
        {
        }

        return new MemoryMetrics();
    }

    private static MemoryMetrics GetUnixMetrics()
    {
        string? results = null;

        var ramUsageInfo = new ProcessStartInfo
        {
            FileName = "/bin/bash",
            Arguments = "-c \"free -m\"",
            RedirectStandardOutput = true,
        };

        using (var process = Process.Start(ramUsageInfo))
        {
            results = process?.StandardOutput.ReadToEnd();
        }

        try
        {
            if (results != null)
            {
                // The second line of `free -m` is the "Mem:" row; after splitting on spaces,
                // parts[1] to parts[3] are total, used and free. A missing row or bad number is
                // caught, and the method returns zeros.
                var parts = results.Split("\n")[1].Split(" ", StringSplitOptions.RemoveEmptyEntries);
                return new MemoryMetrics()
                {
                    Total = double.Parse(parts[1]),
                    Used = double.Parse(parts[2]),
                    Free = double.Parse(parts[3]),
                };
            }
        }
        catch { }

        return new MemoryMetrics();
    }

    public void Dispose()
    {
        // Cancels the pool and blocks until Processing leaves its delay and returns.
        backgroundProcessors.Dispose();

        GC.SuppressFinalize(this);
    }
}
