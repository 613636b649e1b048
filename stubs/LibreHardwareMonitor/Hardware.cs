// Заглушка вместо LibreHardwareMonitorLib (пространство LibreHardwareMonitor.Hardware). Это НЕ настоящая
// библиотека: драйвера нет, только то, что вызывает SylaNo/src. Open() находит датчики температуры там,
// где ОС отдаёт их без драйвера — в Linux /sys/class/hwmon; в другом месте оборудования нет.
namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Network, Cooler, EmbeddedController, Psu, Battery }

    public enum SensorType { Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level, Factor, Data, SmallData, Throughput, TimeSpan, Energy, Noise, Conductivity, Humidity }

    public interface IElement
    {
        void Accept(IVisitor visitor);
        void Traverse(IVisitor visitor);
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer : IElement
    {
        IList<IHardware> Hardware { get; }
    }

    public interface IHardware : IElement
    {
        HardwareType HardwareType { get; }
        string Name { get; set; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    public interface ISensor : IElement
    {
        string Name { get; set; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    // Параметров у датчиков заглушки нет.
    public interface IParameter : IElement { }

    public class Computer : IComputer
    {
        readonly List<IHardware> hardware = new List<IHardware>();

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public IList<IHardware> Hardware => hardware;

        /// <summary>Linux: /sys/class/hwmon/hwmon*/ — name → тип (coretemp/k10temp/zenpower — Cpu,
        /// amdgpu/radeon — GpuAmd, nouveau — GpuNvidia), temp*_input — датчики; прочее пропускается.</summary>
        public void Open()
        {
            // Unlike the library, which reads Windows hardware through its kernel driver and
            // covers many hardware types, this stub only scans Linux sysfs for a few CPU and GPU
            // drivers. On Windows the directory is absent and the list stays empty.
            const string root = "/sys/class/hwmon";
            if (!Directory.Exists(root)) return;
            foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
            {
                string name;
                try { name = File.ReadAllText(Path.Combine(dir, "name")).Trim(); } catch { continue; }
                HardwareType type;
                switch (name)
                {
                    case "coretemp": case "k10temp": case "zenpower": if (!IsCpuEnabled) continue; type = HardwareType.Cpu; break;
                    case "amdgpu": case "radeon": if (!IsGpuEnabled) continue; type = HardwareType.GpuAmd; break;
                    case "nouveau": if (!IsGpuEnabled) continue; type = HardwareType.GpuNvidia; break;
                    default: continue;
                }
                hardware.Add(new HwmonHardware(name, type, dir));
            }
        }

        public void Close() => hardware.Clear();

        public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

        public void Traverse(IVisitor visitor) { foreach (var h in hardware) h.Accept(visitor); }
    }

    sealed class HwmonHardware : IHardware
    {
        public HwmonHardware(string name, HardwareType type, string dir)
        {
            Name = name;
            HardwareType = type;
            // temp1_input … tempN_input; имя — из tempN_label, если он есть.
            Sensors = Directory.GetFiles(dir, "temp*_input").OrderBy(f => f, StringComparer.Ordinal).Select(f =>
            {
                string label = f.Substring(0, f.Length - "_input".Length) + "_label";
                string sName;
                try { sName = File.ReadAllText(label).Trim(); } catch { sName = Path.GetFileName(f).Replace("_input", ""); }
                return (ISensor)new HwmonSensor(sName, f);
            }).ToArray();
        }

        public HardwareType HardwareType { get; }
        public string Name { get; set; }
        public ISensor[] Sensors { get; }
        public IHardware[] SubHardware { get; } = new IHardware[0];

        // Перечитать значения из sysfs.
        public void Update() { foreach (HwmonSensor s in Sensors) s.Read(); }

        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

        public void Traverse(IVisitor visitor) { foreach (var s in Sensors) s.Accept(visitor); }
    }

    sealed class HwmonSensor : ISensor
    {
        readonly string input;

        public HwmonSensor(string name, string input) { Name = name; this.input = input; }

        public string Name { get; set; }
        public SensorType SensorType => SensorType.Temperature;
        public float? Value { get; private set; }

        // Миллиградусы → °C; нечитаемый датчик (спящая видеокарта и т. п.) — без значения.
        internal void Read()
        {
            try { Value = int.Parse(File.ReadAllText(input).Trim()) / 1000f; }
            catch { Value = null; }
        }

        public void Accept(IVisitor visitor) => visitor.VisitSensor(this);

        /// <summary>
        /// Empty because stub sensors carry no parameters; the library's sensors pass the visitor
        /// on to each of their parameters.
        /// </summary>
        public void Traverse(IVisitor visitor) { }
    }
}
