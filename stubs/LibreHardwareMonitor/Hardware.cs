// Substituto (stand-in) do LibreHardwareMonitor para rodar fora do Windows: um dispositivo de
// mentira que lê hardware e sensores de um arquivo de texto apontado pela variável de ambiente
// MONITORPC_SENSORES, relido a cada Update(). Formato, uma linha por item:
//   [Tipo] Nome | identificador        dispositivo (Tipo = um HardwareType)
//   [+Tipo] Nome | identificador       sub-dispositivo do anterior
//   TipoSensor | Nome | valor [| min | max]   sensor (valor vazio = sem leitura)
// Linhas vazias e começadas por # são ignoradas.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel, Memory, Motherboard, Storage, Battery, EmbeddedController, Cooler, Psu }

    public enum SensorType { Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level, Factor, Data, SmallData, Throughput, TimeSpan, Energy, Noise, Humidity }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        /// <summary>
        /// Identifier is a plain string in this stub; in LibreHardwareMonitor it is an Identifier
        /// object.
        /// </summary>
        string Identifier { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public class Computer
    {
        /// <summary>
        /// IsNetworkEnabled is never read here, since this stub's HardwareType has no network
        /// value; in LibreHardwareMonitor it turns on network adapters.
        /// </summary>
        public bool IsCpuEnabled, IsGpuEnabled, IsMemoryEnabled, IsMotherboardEnabled, IsStorageEnabled,
            IsControllerEnabled, IsBatteryEnabled, IsPsuEnabled, IsNetworkEnabled;
        public IList<IHardware> Hardware = new List<IHardware>();

        /// <summary>
        /// Builds the list from the text file instead of probing hardware; if the variable is unset
        /// or the file is missing, Hardware ends up empty.
        /// </summary>
        public void Open()
        {
            List<IHardware> lista = new List<IHardware>();
            foreach (Dispositivo d in Dispositivo.Ler()) if (Ligado(d.HardwareType)) lista.Add(d);
            Hardware = lista;
        }

        public void Close() { Hardware = new List<IHardware>(); }

        private bool Ligado(HardwareType t)
        {
            switch (t)
            {
                case HardwareType.Cpu: return IsCpuEnabled;
                case HardwareType.GpuNvidia: case HardwareType.GpuAmd: case HardwareType.GpuIntel: return IsGpuEnabled;
                case HardwareType.Memory: return IsMemoryEnabled;
                case HardwareType.Motherboard: return IsMotherboardEnabled;
                case HardwareType.Storage: return IsStorageEnabled;
                case HardwareType.Battery: return IsBatteryEnabled;
                case HardwareType.Psu: return IsPsuEnabled;
                default: return IsControllerEnabled;
            }
        }
    }

    internal class Sensor : ISensor
    {
        public string Name { get; set; }
        public SensorType SensorType { get; set; }
        public float? Value { get; set; }
        public float? Min { get; set; }
        public float? Max { get; set; }
    }

    internal class Dispositivo : IHardware
    {
        public string Name { get; set; }
        public HardwareType HardwareType { get; set; }
        public string Identifier { get; set; }
        public IHardware[] SubHardware { get { return Subs.ToArray(); } }
        public ISensor[] Sensors { get; set; }
        internal List<IHardware> Subs = new List<IHardware>();

        // Relê o arquivo e troca os sensores deste dispositivo pelos que estão lá agora.
        public void Update()
        {
            // LibreHardwareMonitor refreshes values inside the same sensor objects, but this stub
            // replaces the whole array, so ISensor references taken earlier keep their old values.
            Dispositivo novo = Achar(Ler(), Identifier);
            if (novo != null) Sensors = novo.Sensors;
        }

        private static Dispositivo Achar(List<Dispositivo> lista, string id)
        {
            foreach (Dispositivo d in lista)
            {
                if (d.Identifier == id) return d;
                Dispositivo s = Achar(d.Subs.ConvertAll(x => (Dispositivo)x), id);
                if (s != null) return s;
            }
            return null;
        }

        internal static List<Dispositivo> Ler()
        {
            string arquivo = Environment.GetEnvironmentVariable("MONITORPC_SENSORES");
            List<Dispositivo> lista = new List<Dispositivo>();
            if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo)) return lista;
            Dispositivo atual = null, pai = null;
            List<ISensor> sensores = null;
            foreach (string bruta in File.ReadAllLines(arquivo))
            {
                string linha = bruta.Trim();
                if (linha.Length == 0 || linha.StartsWith("#")) continue;
                if (linha.StartsWith("["))
                {
                    if (atual != null) atual.Sensors = sensores.ToArray();
                    int fim = linha.IndexOf(']');
                    string tipo = linha.Substring(1, fim - 1).Trim();
                    bool sub = tipo.StartsWith("+");
                    string[] resto = linha.Substring(fim + 1).Split('|');
                    atual = new Dispositivo
                    {
                        HardwareType = (HardwareType)Enum.Parse(typeof(HardwareType), tipo.TrimStart('+'), true),
                        Name = resto[0].Trim(),
                        Identifier = resto.Length > 1 ? resto[1].Trim() : resto[0].Trim()
                    };
                    sensores = new List<ISensor>();
                    if (sub && pai != null) pai.Subs.Add(atual);
                    else { lista.Add(atual); pai = atual; }
                    continue;
                }
                if (atual == null) continue;
                string[] p = linha.Split('|');
                sensores.Add(new Sensor
                {
                    SensorType = (SensorType)Enum.Parse(typeof(SensorType), p[0].Trim(), true),
                    Name = p[1].Trim(),
                    Value = Num(p, 2), Min = Num(p, 3), Max = Num(p, 4)
                });
            }
            if (atual != null) atual.Sensors = sensores.ToArray();
            return lista;
        }

        private static float? Num(string[] p, int i)
        {
            float f;
            if (i < p.Length && float.TryParse(p[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
            return null;
        }
    }
}
