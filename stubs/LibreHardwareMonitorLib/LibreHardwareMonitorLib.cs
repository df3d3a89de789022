// Stand-in for LibreHardwareMonitorLib: reads Linux's /proc and /sys under the folder that LHM_ROOT
// names (/ when unset) instead of the real library's Windows driver.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// Imitates the LibreHardwareMonitor hardware tree from Linux files. Open reads proc/cpuinfo,
    /// builds the CPU and memory entries, then makes one entry per hwmon chip folder in ordinal
    /// order. Storage and GPU chips go to the top level when their flag is set, and every other
    /// chip goes under a motherboard entry. Each Update re-reads only that entry's own files into
    /// sensor values, so values stay null until the first Update. CPU load needs two Updates
    /// because it is the difference between two proc/stat readings.
    /// </summary>
    public class Computer
    {
        private readonly List<IHardware> _hardware = new List<IHardware>();

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }

        public IList<IHardware> Hardware
        {
            get { return _hardware; }
        }

        public void Open()
        {
            string root = Environment.GetEnvironmentVariable("LHM_ROOT");
            if (string.IsNullOrEmpty(root)) root = "/";
            // Throws when proc/cpuinfo can't be read: nothing here can be read then.
            string[] cpuinfo = File.ReadAllLines(Path.Combine(root, "proc/cpuinfo"));
            if (IsCpuEnabled) _hardware.Add(new CpuHardware(root, cpuinfo));
            if (IsMemoryEnabled) _hardware.Add(new MemoryHardware(root));

            var board = new List<IHardware>();
            string hwmon = Path.Combine(root, "sys/class/hwmon");
            string[] chips = Directory.Exists(hwmon) ? Directory.GetDirectories(hwmon) : new string[0];
            Array.Sort(chips, StringComparer.Ordinal);
            foreach (var dir in chips)
            {
                var chip = new ChipHardware(dir);
                if (chip.HardwareType == HardwareType.SuperIO) board.Add(chip);
                else if (chip.HardwareType == HardwareType.Storage ? IsStorageEnabled : IsGpuEnabled) _hardware.Add(chip);
            }
            if (IsMotherboardEnabled) _hardware.Add(new BoardHardware(root, board.ToArray()));
        }

        public void Close()
        {
            _hardware.Clear();
        }
    }

    public enum HardwareType { Cpu, Gpu, Memory, Motherboard, SuperIO, Storage }

    public enum SensorType { Temperature, Load, Voltage, Power, Clock, Fan, Data }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        Sensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        // Re-reads this hardware's own files; a file that has gone makes it throw.
        void Update();
    }

    public class Sensor
    {
        public Sensor(SensorType type, string name) { SensorType = type; Name = name; }
        public SensorType SensorType { get; private set; }
        public string Name { get; private set; }
        public float? Value { get; internal set; }   // null until read
    }

    internal abstract class Hardware : IHardware
    {
        public HardwareType HardwareType { get; protected set; }
        public string Name { get; protected set; }
        public Sensor[] Sensors { get; protected set; }
        public IHardware[] SubHardware { get; protected set; }
        public abstract void Update();

        protected Hardware() { Sensors = new Sensor[0]; SubHardware = new IHardware[0]; }

        // The value of a "key : value" line, or null when the line holds another key.
        protected static string Field(string line, string key)
        {
            int colon = line.IndexOf(':');
            return colon > 0 && line.Substring(0, colon).Trim() == key ? line.Substring(colon + 1).Trim() : null;
        }

        protected static double Number(string s)
        {
            return double.Parse(s.Trim().Split(' ')[0], CultureInfo.InvariantCulture);
        }
    }

    internal class CpuHardware : Hardware
    {
        private readonly string _root;
        private double _busy, _total;

        public CpuHardware(string root, string[] cpuinfo)
        {
            _root = root;
            HardwareType = HardwareType.Cpu;
            var sensors = new List<Sensor> { new Sensor(SensorType.Load, "CPU Total") };
            foreach (var line in cpuinfo)
            {
                if (Name == null) Name = Field(line, "model name");
                if (Field(line, "cpu MHz") != null) sensors.Add(new Sensor(SensorType.Clock, "CPU Core #" + sensors.Count));
            }
            Sensors = sensors.ToArray();
        }

        public override void Update()
        {
            // First line of proc/stat: "cpu user nice system idle iowait irq softirq steal ...".
            string[] f = File.ReadAllLines(Path.Combine(_root, "proc/stat"))[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double total = 0;
            for (int i = 1; i < f.Length && i <= 8; i++) total += Number(f[i]);
            double busy = total - Number(f[4]) - (f.Length > 5 ? Number(f[5]) : 0);
            if (_total > 0 && total > _total) Sensors[0].Value = (float)(100 * (busy - _busy) / (total - _total));
            _busy = busy;
            _total = total;

            int core = 1;
            foreach (var line in File.ReadAllLines(Path.Combine(_root, "proc/cpuinfo")))
            {
                string mhz = Field(line, "cpu MHz");
                if (mhz != null && core < Sensors.Length) Sensors[core++].Value = (float)Number(mhz);
            }
        }
    }

    internal class MemoryHardware : Hardware
    {
        private readonly string _root;

        public MemoryHardware(string root)
        {
            _root = root;
            HardwareType = HardwareType.Memory;
            Name = "Memory";
            Sensors = new[] { new Sensor(SensorType.Load, "Memory"), new Sensor(SensorType.Data, "Memory Used") };
        }

        public override void Update()
        {
            double total = 0, available = 0;
            foreach (var line in File.ReadAllLines(Path.Combine(_root, "proc/meminfo")))
            {
                string v = Field(line, "MemTotal");
                if (v != null) total = Number(v);
                v = Field(line, "MemAvailable");
                if (v != null) available = Number(v);
            }
            Sensors[0].Value = (float)((total - available) / total * 100);
            Sensors[1].Value = (float)((total - available) / 1024 / 1024);   // kB to GB
        }
    }

    // One chip in sys/class/hwmon.
    internal class ChipHardware : Hardware
    {
        private static readonly string[] Prefixes = { "temp", "fan", "in", "power" };
        private static readonly SensorType[] Types = { SensorType.Temperature, SensorType.Fan, SensorType.Voltage, SensorType.Power };
        private static readonly double[] Divisors = { 1000, 1, 1000, 1000000 };
        private readonly List<string> _files = new List<string>();
        private readonly List<double> _divisors = new List<double>();

        public ChipHardware(string dir)
        {
            Name = File.ReadAllText(Path.Combine(dir, "name")).Trim();
            HardwareType = Name == "nvme" || Name == "drivetemp" ? HardwareType.Storage
                : Name == "amdgpu" || Name == "nouveau" || Name == "radeon" ? HardwareType.Gpu : HardwareType.SuperIO;
            string[] inputs = Directory.GetFiles(dir, "*_input");
            Array.Sort(inputs, StringComparer.Ordinal);
            var sensors = new List<Sensor>();
            foreach (var file in inputs)
            {
                string stem = Path.GetFileName(file);
                stem = stem.Substring(0, stem.Length - "_input".Length);
                int k = Array.IndexOf(Prefixes, stem.TrimEnd("0123456789".ToCharArray()));
                if (k < 0) continue;
                string label = Path.Combine(dir, stem + "_label");
                sensors.Add(new Sensor(Types[k], File.Exists(label) ? File.ReadAllText(label).Trim() : stem));
                _files.Add(file);
                _divisors.Add(Divisors[k]);
            }
            Sensors = sensors.ToArray();
        }

        public override void Update()
        {
            for (int i = 0; i < Sensors.Length; i++)
                Sensors[i].Value = (float)(Number(File.ReadAllText(_files[i])) / _divisors[i]);
        }
    }

    // The motherboard, holding every hwmon chip that is neither storage nor GPU.
    internal class BoardHardware : Hardware
    {
        private readonly string _nameFile;

        public BoardHardware(string root, IHardware[] chips)
        {
            HardwareType = HardwareType.Motherboard;
            SubHardware = chips;
            string file = Path.Combine(root, "sys/class/dmi/id/board_name");
            if (File.Exists(file)) _nameFile = file;
            Name = "Motherboard";
            Update();
        }

        public override void Update()
        {
            if (_nameFile != null) Name = File.ReadAllText(_nameFile).Trim();
        }
    }
}
