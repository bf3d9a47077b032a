// Stand-in for the sensor library LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware):
// only the members the telemetry plug-in calls. The device is this Linux machine: CPU load from
// /proc/stat, memory load from /proc/meminfo, used space of the mounted block devices, CPU and
// drive temperatures from /sys/class/hwmon, battery charge from /sys/class/power_supply. A sensor
// that the machine does not have is not listed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// Only some of the library's hardware kinds are listed here; the library also has kinds such
    /// as motherboards, AMD GPUs and network adapters.
    /// </summary>
    public enum HardwareType { Cpu, Memory, GpuNvidia, GpuIntel, Storage, Battery }

    /// <summary>
    /// Only three sensor types are listed here; the library also has types such as voltages,
    /// clocks, fans and power.
    /// </summary>
    public enum SensorType { Load, Temperature, Level }

    public struct SensorValue
    {
        public SensorValue(float value, DateTime time) { Value = value; Time = time; }
        public float Value { get; }
        public DateTime Time { get; }
    }

    public class Identifier
    {
        private readonly string _path;
        public Identifier(params string[] parts) { _path = "/" + string.Join("/", parts); }
        public override string ToString() => _path;
    }

    public interface ISensor
    {
        IHardware Hardware { get; }
        Identifier Identifier { get; }
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
        IEnumerable<SensorValue> Values { get; }
        void ClearValues();
        void ResetMin();
        void ResetMax();
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public interface IComputer
    {
        IList<IHardware> Hardware { get; }
    }

    /// <summary>A sensor whose reading comes from a function; each Update records one value.</summary>
    internal class Sensor : ISensor
    {
        private readonly Func<float?> _read;
        private readonly List<SensorValue> _values = new List<SensorValue>();
        private readonly object _lock = new object();

        public Sensor(IHardware hardware, string name, SensorType type, int index, Func<float?> read)
        {
            Hardware = hardware;
            Name = name;
            SensorType = type;
            _read = read;
            Identifier = new Identifier(hardware.HardwareType.ToString().ToLowerInvariant(), hardware.Name, type.ToString().ToLowerInvariant(), index.ToString(CultureInfo.InvariantCulture));
        }

        public IHardware Hardware { get; }
        public Identifier Identifier { get; }
        public string Name { get; }
        public SensorType SensorType { get; }
        public float? Value { get; private set; }
        public float? Min { get; private set; }
        public float? Max { get; private set; }

        /// <summary>
        /// Every reading stays in the list until ClearValues is called, whereas the library drops
        /// readings older than the sensor's time window.
        /// </summary>
        public IEnumerable<SensorValue> Values
        {
            get { lock (_lock) return _values.ToArray(); }
        }

        internal void Update()
        {
            float? value;
            try { value = _read(); } catch (Exception) { value = null; }
            lock (_lock)
            {
                Value = value;
                if (!value.HasValue) return;
                _values.Add(new SensorValue(value.Value, DateTime.UtcNow));
                if (!Min.HasValue || value < Min) Min = value;
                if (!Max.HasValue || value > Max) Max = value;
            }
        }

        public void ClearValues() { lock (_lock) _values.Clear(); }
        public void ResetMin() { Min = null; }
        public void ResetMax() { Max = null; }
    }

    internal class Hardware : IHardware
    {
        private readonly List<Sensor> _sensors = new List<Sensor>();
        private readonly Action _beforeUpdate;

        public Hardware(HardwareType type, string name, Action beforeUpdate = null)
        {
            HardwareType = type;
            Name = name;
            _beforeUpdate = beforeUpdate;
        }

        public HardwareType HardwareType { get; }
        public string Name { get; }
        /// <summary>
        /// Always empty in this stub, whereas in the library some hardware, such as a motherboard,
        /// lists its chips as sub-hardware.
        /// </summary>
        public IHardware[] SubHardware => new IHardware[0];
        public ISensor[] Sensors => _sensors.ToArray<ISensor>();

        public void Add(string name, SensorType type, Func<float?> read) =>
            _sensors.Add(new Sensor(this, name, type, _sensors.Count(s => s.SensorType == type), read));

        public void Update()
        {
            _beforeUpdate?.Invoke();
            foreach (var sensor in _sensors) sensor.Update();
        }
    }

    public class Computer : IComputer
    {
        private readonly List<IHardware> _hardware = new List<IHardware>();

        public bool IsCpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsBatteryEnabled { get; set; }

        public IList<IHardware> Hardware => _hardware;

        /// <summary>Finds the hardware of the enabled kinds that this machine has.</summary>
        public void Open()
        {
            _hardware.Clear();
            if (IsCpuEnabled) _hardware.Add(LinuxSensors.Cpu());
            if (IsMemoryEnabled && File.Exists("/proc/meminfo")) _hardware.Add(LinuxSensors.Memory());
            if (IsStorageEnabled) _hardware.AddRange(LinuxSensors.Storage());
            if (IsBatteryEnabled) _hardware.AddRange(LinuxSensors.Batteries());
            // No GPU sensors are read on Linux: IsGpuEnabled finds none.
        }

        public void Close() => _hardware.Clear();
    }

    internal static class LinuxSensors
    {
        public static IHardware Cpu()
        {
            var model = ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(new[] { ':' }, 2)[1].Trim() ?? "CPU";
            long[] last = null;
            float? load = null;
            var cpu = new Hardware(HardwareType.Cpu, model, () =>
            {
                // Load between two reads of the "cpu" line: busy share of the ticks that passed.
                var now = ReadLines("/proc/stat").First(l => l.StartsWith("cpu ")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Skip(1).Select(long.Parse).ToArray();
                if (last != null && now.Sum() == last.Sum()) return; // no tick passed yet
                if (last != null)
                {
                    long total = now.Sum() - last.Sum();
                    long idle = now[3] + (now.Length > 4 ? now[4] : 0) - last[3] - (last.Length > 4 ? last[4] : 0);
                    load = total > 0 ? 100f * (total - idle) / total : 0f;
                }
                last = now;
            });
            // Only the total load is given here; the library also lists a load sensor for each
            // core.
            cpu.Add("CPU Total", SensorType.Load, () => load);
            foreach (var hwmon in HwmonDirs())
            {
                var name = ReadText(Path.Combine(hwmon, "name"));
                if (name == "coretemp")
                {
                    // Core temperatures appear here only as their average, whereas the library
                    // also gives one temperature sensor per core.
                    cpu.Add("Core Average", SensorType.Temperature, () =>
                    {
                        var cores = Directory.GetFiles(hwmon, "temp*_label").Where(f => ReadText(f).StartsWith("Core"))
                            .Select(f => ReadMilli(f.Replace("_label", "_input"))).Where(v => v.HasValue).ToList();
                        return cores.Count > 0 ? cores.Average(v => v.Value) : (float?)null;
                    });
                }
                else if (name == "k10temp")
                {
                    cpu.Add("Core (Tctl/Tdie)", SensorType.Temperature, () => ReadMilli(Path.Combine(hwmon, "temp1_input")));
                }
            }
            return cpu;
        }

        public static IHardware Memory()
        {
            var memory = new Hardware(HardwareType.Memory, "Total Memory");
            memory.Add("Memory", SensorType.Load, () =>
            {
                var info = ReadLines("/proc/meminfo").Select(l => l.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(p => p.Length >= 2).ToDictionary(p => p[0], p => float.Parse(p[1], CultureInfo.InvariantCulture));
                return 100f * (info["MemTotal"] - info["MemAvailable"]) / info["MemTotal"];
            });
            return memory;
        }

        /// <summary>One storage hardware per mounted block device, with its used space in percent.</summary>
        public static IEnumerable<IHardware> Storage()
        {
            var mounts = ReadLines("/proc/mounts").Select(l => l.Split(' ')).Where(p => p.Length > 2 && p[0].StartsWith("/dev/"))
                .GroupBy(p => p[0]).Select(g => g.First());
            foreach (var mount in mounts)
            {
                var device = Path.GetFileName(mount[0]);
                var mountPoint = mount[1].Replace("\\040", " ");
                var drive = new Hardware(HardwareType.Storage, device);
                drive.Add("Used Space", SensorType.Load, () =>
                {
                    var info = new DriveInfo(mountPoint);
                    return info.TotalSize > 0 ? 100f * (info.TotalSize - info.TotalFreeSpace) / info.TotalSize : (float?)null;
                });
                var hwmon = HwmonDirs().FirstOrDefault(h => Directory.Exists(Path.Combine(h, "device")) &&
                    Path.GetFileName(Path.GetFullPath(Path.Combine(h, "device"))).StartsWith(device.TrimEnd("0123456789p".ToCharArray())));
                if (hwmon != null) drive.Add("Temperature", SensorType.Temperature, () => ReadMilli(Path.Combine(hwmon, "temp1_input")));
                yield return drive;
            }
        }

        public static IEnumerable<IHardware> Batteries()
        {
            const string root = "/sys/class/power_supply";
            if (!Directory.Exists(root)) yield break;
            foreach (var dir in Directory.GetDirectories(root).Where(d => ReadText(Path.Combine(d, "type")) == "Battery"))
            {
                var battery = new Hardware(HardwareType.Battery, Path.GetFileName(dir));
                battery.Add("Charge Level", SensorType.Level, () => float.Parse(ReadText(Path.Combine(dir, "capacity")), CultureInfo.InvariantCulture));
                yield return battery;
            }
        }

        private static IEnumerable<string> HwmonDirs() =>
            Directory.Exists("/sys/class/hwmon") ? Directory.GetDirectories("/sys/class/hwmon") : new string[0];

        private static float? ReadMilli(string file)
        {
            var text = ReadText(file);
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v / 1000f : (float?)null;
        }

        private static string ReadText(string file) => File.Exists(file) ? File.ReadAllText(file).Trim() : "";

        private static string[] ReadLines(string file) => File.Exists(file) ? File.ReadAllLines(file) : new string[0];
    }
}
