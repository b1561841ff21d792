namespace Belrorex.Core.Application.Services.Intelligence.Topology;

/// <summary>
/// Reads the host's resources: memory from <c>/proc/meminfo</c> (else the runtime's view of available
/// memory), the power source from <c>/sys/class/power_supply</c>, and an NVIDIA device as a GPU.
/// Thermal pressure has no portable source and stays unknown.
/// </summary>
public static class LumenHostResources
{
    /// <summary>Available share of memory below which pressure is high.</summary>
    public const double HighPressureShare = 0.10;

    /// <summary>Available share of memory below which pressure is elevated.</summary>
    public const double ElevatedPressureShare = 0.25;

    /// <summary>The resources observed at <paramref name="now"/>.</summary>
    public static LumenResourceEvidence Capture(DateTimeOffset now)
    {
        long? total = null, available = null;
        var source = "runtime";
        if (File.Exists("/proc/meminfo"))
        {
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                if (line.StartsWith("MemTotal:", StringComparison.Ordinal)) total = Kilobytes(line);
                else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal)) available = Kilobytes(line);
            }
            source = "/proc/meminfo";
        }
        else
        {
            var info = GC.GetGCMemoryInfo();
            total = info.TotalAvailableMemoryBytes;
            available = Math.Max(0, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
        }

        var pressure = total is > 0 && available is not null
            ? ((double)available.Value / total.Value) switch
            {
                < HighPressureShare => LumenResourcePressure.High,
                < ElevatedPressureShare => LumenResourcePressure.Elevated,
                _ => LumenResourcePressure.Nominal,
            }
            : LumenResourcePressure.Unknown;

        return new LumenResourceEvidence
        {
            MemoryPressure = pressure,
            TotalMemoryBytes = total,
            AvailableMemoryBytes = available,
            ThermalPressure = LumenResourcePressure.Unknown,
            BatteryPolicy = Battery(),
            HardwareAcceleration = File.Exists("/dev/nvidia0") ? LumenHardwareAcceleration.Gpu : LumenHardwareAcceleration.Cpu,
            ObservedAt = now,
            EvidenceSource = source,
        };
    }

    private static long? Kilobytes(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 && long.TryParse(parts[1], out var kb) ? kb * 1024 : null;
    }

    private static LumenBatteryPolicy Battery()
    {
        const string supplies = "/sys/class/power_supply";
        if (!Directory.Exists(supplies))
            return LumenBatteryPolicy.Unknown;
        var batteries = Directory.GetDirectories(supplies, "BAT*");
        if (batteries.Length == 0)
            return LumenBatteryPolicy.Charging;
        var status = File.Exists(Path.Combine(batteries[0], "status"))
            ? File.ReadAllText(Path.Combine(batteries[0], "status")).Trim()
            : string.Empty;
        return status == "Discharging" ? LumenBatteryPolicy.OnBattery : LumenBatteryPolicy.Charging;
    }
}
