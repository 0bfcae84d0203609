using System.Diagnostics;
using GuiTestStudio.Models;
using GuiTestStudio.Native;

namespace GuiTestStudio.Services;

/// <summary>
/// Misst CPU, RAM, Threads, Handles, Module und Unterprozesse eines Prozesses; die CPU-Last
/// bezieht sich jeweils auf die Zeit seit der vorigen Messung.
/// </summary>
public class ProcessMetricsSampler
{
    private readonly int _pid;
    private TimeSpan? _lastCpu;
    private DateTime _lastWall;

    public ProcessMetricsSampler(int pid) => _pid = pid;

    /// <summary>Messwert für jetzt, oder null, wenn der Prozess beendet oder nicht lesbar ist.</summary>
    public ProcessMetricSample? Sample()
    {
        try
        {
            using var p = Process.GetProcessById(_pid);
            if (p.HasExited)
                return null;

            TimeSpan cpu = p.TotalProcessorTime;
            DateTime now = DateTime.UtcNow;
            // Processor time over wall time over processor count; 0 on the first sample.
            double cpuPercent = 0;
            if (_lastCpu is TimeSpan lastCpu && now > _lastWall)
                cpuPercent = (cpu - lastCpu).TotalMilliseconds / (now - _lastWall).TotalMilliseconds
                             / Environment.ProcessorCount * 100;
            _lastCpu = cpu;
            _lastWall = now;

            return new ProcessMetricSample
            {
                CpuPercent = cpuPercent,
                WorkingSetBytes = p.WorkingSet64,
                ThreadCount = p.Threads.Count,
                HandleCount = p.HandleCount,
                ModuleCount = p.Modules.Count,
                SubProcessCount = ProcessTree.GetDescendantPids(_pid).Count,
                Uptime = DateTime.Now - p.StartTime,
                // Only a 64-bit Windows runs 32-bit processes under WOW64.
                Is32BitProcess = Environment.Is64BitOperatingSystem
                                 && NativeMethods.IsWow64Process(p.Handle, out bool wow64) && wow64,
            };
        }
        catch
        {
            // Process gone (ArgumentException, InvalidOperationException) or access denied.
            return null;
        }
    }

    /// <summary>"hh:mm:ss", ab einem Tag mit den Tagen davor ("2d 03:04:05").</summary>
    public static string FormatUptime(TimeSpan uptime) =>
        uptime.TotalDays >= 1 ? $"{(int)uptime.TotalDays}d {uptime:hh\\:mm\\:ss}" : uptime.ToString("hh\\:mm\\:ss");
}
