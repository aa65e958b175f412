using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace MonitorPC
{
    // Coleta o que Windows e sensores expõem.
    internal class Coletor
    {
        /// <summary>
        /// Volatile strings are always replaced whole, never mutated, so another thread reads
        /// either the old JSON or the new JSON.
        /// </summary>
        public volatile string ResumoJson = "null";

        private UpdateVisitor _visitor = new UpdateVisitor();
        private Computer _computer;
        public bool LhmOk;
        public string LhmErro;
        // Leitura direta do Windows: funciona sem driver e sem Admin.
        public InfoWindows Win = new InfoWindows();
        private List<PerformanceCounter> _pcCores = new List<PerformanceCounter>();
        private PerformanceCounter _pcTotal, _pcPerf;
        private volatile string _json = "{\"pronto\":false}";
        public DateTime UltimoAcesso = DateTime.UtcNow;
        public volatile string AbaCliente = "";

        // Discos são a parte mais lenta de varrer via LibreHardwareMonitor: só são lidos
        // quando o cliente está nas abas Discos/Resumo ou a cada 120 s.
        private DateTime _ultimoStorage = DateTime.MinValue;

        // Eventos do Windows
        public volatile string EventosJson = "null";
        public volatile string ResumoEventosTexto = "";
        public int EventosDias = 14;
        public int EvTelaAzul, EvDesligamento, EvDisco, EvHardware, EvVideo, EvServico, EvPrograma, EvTotal;
        public bool EventosLidos;

        public int TotalSensores;

        // Valores de referência usados para montar o resumo
        private double? _rCpuTemp, _rGpuTemp, _rGpuHot, _rVrm, _rRamPct, _rBatDeg, _rCpuLoad, _rGpuLoad, _rCmos;
        private bool _rSuperIO;
        private bool _rCmosEstimado;
        private int _rPiorDisco;
        private readonly List<double?[]> _hist = new List<double?[]>();
        private List<string> _rItensDisco = new List<string>();

        public double? RCpuTemp { get { return _rCpuTemp; } }
        public double? RGpuTemp { get { return _rGpuTemp; } }
        public double? RRamPct { get { return _rRamPct; } }
        public double? RCpuLoad { get { return _rCpuLoad; } }
        public int RPiorDisco { get { return _rPiorDisco; } }
        public string Json { get { return _json; } }

        public void Iniciar()
        {
            try
            {
                _computer = new Computer();
                _computer.IsCpuEnabled = true;
                _computer.IsGpuEnabled = true;
                _computer.IsMemoryEnabled = true;
                _computer.IsMotherboardEnabled = true;
                _computer.IsStorageEnabled = true;
                _computer.IsControllerEnabled = true;
                _computer.IsBatteryEnabled = true;
                _computer.IsPsuEnabled = true;
                _computer.IsNetworkEnabled = false;
                _computer.Open();
                LhmOk = true;
            }
            catch (Exception ex)
            {
                LhmOk = false;
                LhmErro = ex.Message;
            }
            IniciarContadores();
        }

        private void IniciarContadores()
        {
            try
            {
                // "Processor Information" also lists per-group instances. "Processor" is the
                // fallback on systems without that category.
                string categoria = PerformanceCounterCategory.Exists("Processor Information") ? "Processor Information" : "Processor";
                _pcTotal = new PerformanceCounter(categoria, "% Processor Time", "_Total", true);
                // The first NextValue of a rate counter returns 0. Priming it here makes the first
                // real read in AtualizarRapidoWmi meaningful.
                _pcTotal.NextValue();
                try
                {
                    // "% Processor Performance" is optional. Without it, ClockAtualMHz is never
                    // filled and stays unset.
                    _pcPerf = new PerformanceCounter(categoria, "% Processor Performance", "_Total", true);
                    _pcPerf.NextValue();
                }
                catch { _pcPerf = null; }
                foreach (string inst in new PerformanceCounterCategory(categoria).GetInstanceNames())
                {
                    // Skips "_Total" and per-group totals such as "0,_Total", so only individual
                    // logical processors are kept.
                    if (inst == "_Total" || inst.EndsWith("_Total")) continue;
                    try
                    {
                        var pc = new PerformanceCounter(categoria, "% Processor Time", inst, true);
                        pc.NextValue();
                        _pcCores.Add(pc);
                    }
                    catch { }
                }
            }
            catch { }
        }

        public void Fechar()
        {
            try { if (_computer != null) _computer.Close(); } catch { }
        }

        public static bool PawnIOPresente(out string pasta)
        {
            // Procura o PawnIO em System32, nas pastas de programas ou como serviço.
            pasta = null;
            try
            {
                string sys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "PawnIOLib.dll");
                if (File.Exists(sys)) { pasta = sys; return true; }
                foreach (string env in new[] { "ProgramFiles", "ProgramW6432", "ProgramFiles(x86)" })
                {
                    string raiz = Environment.GetEnvironmentVariable(env);
                    if (string.IsNullOrEmpty(raiz)) continue;
                    string p = Path.Combine(raiz, "PawnIO", "PawnIOLib.dll");
                    if (File.Exists(p)) { pasta = p; return true; }
                }
                // The service registry key alone counts as present, even when no DLL was found.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO"))
                { if (k != null) { pasta = "serviço PawnIO"; return true; } }
            }
            catch { }
            return false;
        }

        public static bool HvciLigado()
        {
            // HVCI ("Integridade de memória") pode bloquear o driver de sensores
            const string hkey = @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(hkey))
                {
                    if (k != null)
                    {
                        object v = k.GetValue("Enabled");
                        // Only a value of exactly 1 counts as enabled.
                        if (v != null && Convert.ToInt32(v) == 1) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        public void CarregarInfoWindows()
        {
            string drvPath;
            // Failures here leave the driver and HVCI flags false, which the summary reports as
            // "driver not installed".
            try { Win.DriverSensores = PawnIOPresente(out drvPath); Win.PastaPawnIO = drvPath; Win.IntegridadeMemoria = HvciLigado(); } catch { }
            try
            {
                var cs = Enumerable.FirstOrDefault(Wmi.Cim("SELECT Manufacturer,Model,SystemFamily,TotalPhysicalMemory,Name,UserName FROM Win32_ComputerSystem"));
                Win.Fabricante = Wmi.S(cs, "Manufacturer"); Win.Modelo = Wmi.S(cs, "Model");
                Win.PcNome = Wmi.S(cs, "Name"); Win.Usuario = Wmi.S(cs, "UserName");
                // Bytes to GiB. For example, 17179869184 / 1073741824 = 16.00.
                var ram = Wmi.N(cs, "TotalPhysicalMemory"); if (ram.HasValue) Win.RamTotalGB = Math.Round(ram.Value / 1073741824.0, 2);

                var os = Enumerable.FirstOrDefault(Wmi.Cim("SELECT Caption,Version,BuildNumber,OSArchitecture,LastBootUpTime,FreePhysicalMemory FROM Win32_OperatingSystem"));
                Win.So = Wmi.S(os, "Caption"); Win.SoVersao = Wmi.S(os, "Version") + " (build " + Wmi.S(os, "BuildNumber") + ")";
                Win.Arquitetura = Wmi.S(os, "OSArchitecture");
                string boot = Wmi.S(os, "LastBootUpTime");
                // CIM datetimes start with yyyyMMddHHmmss. Only those 14 characters are parsed, so
                // the UTC offset suffix is ignored and the time is treated as local.
                if (!string.IsNullOrEmpty(boot) && boot.Length >= 14)
                {
                    DateTime bt; try { bt = DateTime.ParseExact(boot.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture); Win.UptimeHoras = Math.Round((DateTime.Now - bt).TotalHours, 1); } catch { }
                }

                var bb = Enumerable.FirstOrDefault(Wmi.Cim("SELECT Manufacturer,Product FROM Win32_BaseBoard"));
                Win.PlacaMaeFabricante = Wmi.S(bb, "Manufacturer"); Win.PlacaMae = Wmi.S(bb, "Product");
                var bios = Enumerable.FirstOrDefault(Wmi.Cim("SELECT SMBIOSBIOSVersion,ReleaseDate FROM Win32_BIOS"));
                Win.Bios = Wmi.S(bios, "SMBIOSBIOSVersion");
                // ReleaseDate starts with yyyyMMdd. Characters 6–7, 4–5 and 0–3 are rearranged
                // into dd/MM/yyyy.
                string bd = Wmi.S(bios, "ReleaseDate"); if (!string.IsNullOrEmpty(bd) && bd.Length >= 8) Win.BiosData = bd.Substring(6, 2) + "/" + bd.Substring(4, 2) + "/" + bd.Substring(0, 4);
                var enc = Enumerable.FirstOrDefault(Wmi.Cim("SELECT ChassisTypes FROM Win32_SystemEnclosure"));
                Win.TipoMaquina = TipoChassi(Wmi.S(enc, "ChassisTypes"));

                var cpu = Enumerable.FirstOrDefault(Wmi.Cim("SELECT Name,MaxClockSpeed,NumberOfCores,NumberOfLogicalProcessors,SocketDesignation FROM Win32_Processor"));
                Win.CpuNome = Wmi.S(cpu, "Name"); Win.CpuMaxMHz = Wmi.N(cpu, "MaxClockSpeed");
                Win.CpuNucleos = Wmi.N(cpu, "NumberOfCores"); Win.CpuThreads = Wmi.N(cpu, "NumberOfLogicalProcessors");
                Win.CpuSocket = Wmi.S(cpu, "SocketDesignation");

                foreach (var v in Wmi.Cim("SELECT Name,AdapterRAM,DriverVersion FROM Win32_VideoController"))
                {
                    string nome = Wmi.S(v, "Name"); if (string.IsNullOrEmpty(nome)) continue;
                    var ramV = Wmi.N(v, "AdapterRAM");
                    Win.GpusWmi.Add(J.Obj(J.PS("nome", nome), J.PN("vramMB", ramV.HasValue ? (double?)Math.Round(ramV.Value / 1048576.0) : null), J.PS("driver", Wmi.S(v, "DriverVersion"))));
                }

                foreach (var m in Wmi.Cim("SELECT BankLabel,DeviceLocator,Capacity,Speed,ConfiguredClockSpeed,Manufacturer,PartNumber FROM Win32_PhysicalMemory"))
                {
                    double? cap = Wmi.N(m, "Capacity"); double? spd = Wmi.N(m, "ConfiguredClockSpeed");
                    // ConfiguredClockSpeed is preferred. "Speed" is used only when that value is
                    // missing or zero.
                    if (!spd.HasValue || spd.Value <= 0) spd = Wmi.N(m, "Speed");
                    Win.ModulosRam.Add(J.Obj(
                        J.PS("slot", Wmi.S(m, "DeviceLocator")),
                        J.PN("capacidadeGB", cap.HasValue ? (double?)Math.Round(cap.Value / 1073741824.0, 1) : null),
                        J.PN("velocidadeMHz", spd),
                        J.PS("fabricante", Wmi.S(m, "Manufacturer")),
                        J.PS("modelo", Wmi.S(m, "PartNumber"))));
                }
            }
            catch { }
        }

        private static string TipoChassi(string tipos)
        {
            if (string.IsNullOrEmpty(tipos)) return "Desconhecido";
            // Only the first listed chassis type decides the machine type.
            string c = tipos.Split(',')[0].Trim();
            switch (c)
            {
                case "8": case "9": case "10": case "11": case "12": case "14": case "18": case "21": case "31": case "32": return "Notebook";
                case "3": case "4": case "5": case "6": case "7": case "13": case "15": case "16": case "35": return "Desktop";
                case "17": case "23": case "28": case "29": return "Servidor";
                case "30": return "Tablet";
                default: return "Desconhecido";
            }
        }

        // Rápido: só os contadores de performance
        public void AtualizarRapidoWmi()
        {
            try
            {
                if (_pcTotal != null) Win.CargaTotalPct = Math.Round(_pcTotal.NextValue(), 1);
                // -1 marks that no core was read. CargaNucleoMaxPct is then left untouched.
                double maxC = -1;
                foreach (PerformanceCounter pc in _pcCores)
                {
                    try { double v = pc.NextValue(); if (v > maxC) maxC = v; } catch { }
                }
                // Per-core counters can slightly exceed 100, so the value is clamped.
                if (maxC >= 0) Win.CargaNucleoMaxPct = Math.Round(Math.Min(maxC, 100), 1);
                if (_pcPerf != null && Win.CpuMaxMHz.HasValue)
                {
                    double pct = _pcPerf.NextValue();
                    // The performance percentage can exceed 100 under turbo. For example, 3600 MHz
                    // × 112 / 100 = 4032 MHz. A value of zero or below leaves the previous clock
                    // in place.
                    if (pct > 0) Win.ClockAtualMHz = Math.Round(Win.CpuMaxMHz.Value * pct / 100.0);
                }
            }
            catch { }
        }

        // Lento: temperatura ACPI + RAM + discos via WMI.
        public void AtualizarLentoWmi()
        {
            try
            {
                var th = Wmi.Query(@"\\.\root\wmi", "SELECT CurrentTemperature,InstanceName FROM MSAcpi_ThermalZoneTemperature");
                double? melhor = null;
                foreach (var z in th)
                {
                    double? dk = Wmi.N(z, "CurrentTemperature");
                    if (!dk.HasValue) continue;
                    // MSAcpi reports tenths of a kelvin. For example, 3100 gives 310.0 − 273.15 =
                    // 36.85, which rounds to 36.9 °C.
                    double c = (dk.Value / 10.0) - 273.15; // decikelvin -> Celsius
                    // Keeps the hottest zone. Readings at or below 0 °C or at or above 130 °C are
                    // discarded as implausible.
                    if (c > 0 && c < 130 && (!melhor.HasValue || c > melhor.Value)) melhor = Math.Round(c, 1);
                }
                Win.AcpiTempC = melhor;
            }
            catch { }

            try
            {
                var os = Enumerable.FirstOrDefault(Wmi.Cim("SELECT FreePhysicalMemory FROM Win32_OperatingSystem"));
                // FreePhysicalMemory is in KiB, so dividing by 1048576 gives GiB.
                var fp = Wmi.N(os, "FreePhysicalMemory"); if (fp.HasValue) Win.RamLivreGB = Math.Round(fp.Value / 1048576.0, 2);
            }
            catch { }

            try { Win.Discos = LerDiscosWmi(); } catch { }
        }

        // Lê Win32_DiskDrive + MSFT_PhysicalDisk + Win32_LogicalDisk e relaciona.
        private List<DiscoWmi> LerDiscosWmi()
        {
            var lista = new List<DiscoWmi>();
            var drv = Wmi.Cim("SELECT Index,Model,SerialNumber,FirmwareRevision,InterfaceType,Size,Partitions,MediaType,DeviceID FROM Win32_DiskDrive");
            foreach (var d in drv)
            {
                var w = new DiscoWmi();
                var idx = Wmi.N(d, "Index"); w.Indice = idx.HasValue ? (int)idx.Value : -1;
                w.Modelo = Wmi.S(d, "Model"); w.Serial = Wmi.S(d, "SerialNumber"); w.Firmware = Wmi.S(d, "FirmwareRevision");
                w.Interface = Wmi.S(d, "InterfaceType"); w.Midia = Wmi.S(d, "MediaType");
                w.Particoes = Wmi.S(d, "Partitions");
                // Disk size uses decimal GB (1e9), unlike the GiB used for RAM and volumes. For
                // example, 500107862016 bytes gives 500.1.
                var tam = Wmi.N(d, "Size"); if (tam.HasValue) w.TamanhoGB = Math.Round(tam.Value / 1000000000.0, 1);
                lista.Add(w);
            }
            foreach (var p in Wmi.Query(@"\\.\root\Microsoft\Windows\Storage", "SELECT DeviceId,FriendlyName,MediaType,BusType,HealthStatus,SpindleSpeed,Size FROM MSFT_PhysicalDisk"))
            {
                string devicePath = Wmi.S(p, "DeviceId");
                int devId;
                // MSFT_PhysicalDisk.DeviceId is matched to Win32_DiskDrive.Index. Non-numeric IDs
                // and disks that are absent from the first list are ignored.
                if (!int.TryParse(devicePath, out devId)) continue;
                DiscoWmi alvo = Enumerable.FirstOrDefault(lista, z => z.Indice == devId); if (alvo == null) continue;
                var midia = Wmi.N(p, "MediaType"); var bus = Wmi.N(p, "BusType"); var saude = Wmi.N(p, "HealthStatus"); var rpm = Wmi.N(p, "SpindleSpeed");
                // Media codes other than 3, 4 and 5 keep the text already read from
                // Win32_DiskDrive.
                if (midia.HasValue) alvo.Midia = midia.Value == 3 ? "HD (disco mecânico)" : midia.Value == 4 ? "SSD" : midia.Value == 5 ? "SCM" : alvo.Midia;
                if (bus.HasValue) alvo.Interface = NomeBarramento(bus.Value, alvo.Interface);
                // Only spindle speeds strictly between 0 and 65535 are stored. Any other value
                // leaves RpmRotacao null.
                if (rpm.HasValue && rpm.Value > 0 && rpm.Value < 65535) alvo.RpmRotacao = rpm.Value;
                // Any health code other than 0, 1 or 2 sets Saude to null.
                if (saude.HasValue) alvo.Saude = saude.Value == 0 ? "Saudável" : saude.Value == 1 ? "Alerta" : saude.Value == 2 ? "Não saudável" : null;
            }
            foreach (var p in Wmi.Query(@"\\.\root\wmi", "SELECT InstanceName,PredictFailure FROM MSStorageDriver_FailurePredictStatus"))
            {
                string inst = Wmi.S(p, "InstanceName"); bool? pred = Wmi.B(p, "PredictFailure");
                if (inst == null || !pred.HasValue) continue;
                // The disk index is taken from the trailing "_N" of the instance name. Names
                // without that suffix are skipped.
                var mm = Regex.Match(inst, @"_(\d+)\s*$"); if (!mm.Success) continue;
                int idx = int.Parse(mm.Groups[1].Value);
                DiscoWmi alvo = Enumerable.FirstOrDefault(lista, z => z.Indice == idx); if (alvo != null) alvo.FalhaPrevista = pred;
            }

            try
            {
                var discoPorIdx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // The partition DeviceID is mapped to the number in PHYSICALDRIVEn. On a duplicate
                // key, the last link wins.
                foreach (var b in Wmi.Cim("SELECT Antecedent,Dependent FROM Win32_DiskDriveToDiskPartition"))
                {
                    string ant = Wmi.S(b, "Antecedent"), dep = Wmi.S(b, "Dependent");
                    if (ant == null || dep == null) continue;
                    var ma = Regex.Match(ant, @"PHYSICALDRIVE(\d+)", RegexOptions.IgnoreCase);
                    var mb = Regex.Match(dep, @"DeviceID=""([^""]+)""");
                    if (!ma.Success || !mb.Success) continue;
                    discoPorIdx[mb.Groups[1].Value] = int.Parse(ma.Groups[1].Value);
                }
                var partPorLetra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The drive letter is mapped to its partition DeviceID. The two maps chain letter
                // → partition → disk index.
                foreach (var b in Wmi.Cim("SELECT Antecedent,Dependent FROM Win32_LogicalDiskToPartition"))
                {
                    string ant = Wmi.S(b, "Antecedent"), dep = Wmi.S(b, "Dependent");
                    if (ant == null || dep == null) continue;
                    var ma = Regex.Match(ant, @"DeviceID=""([^""]+)"""); var mb = Regex.Match(dep, @"DeviceID=""([^""]+)""");
                    if (!ma.Success || !mb.Success) continue;
                    partPorLetra[mb.Groups[1].Value] = ma.Groups[1].Value;
                }
                // DriveType=3 selects local fixed disks only. Removable, network and optical
                // volumes never get a disk.
                foreach (var v in Wmi.Cim("SELECT DeviceID,VolumeName,Size,FreeSpace,FileSystem FROM Win32_LogicalDisk WHERE DriveType=3"))
                {
                    string letra = Wmi.S(v, "DeviceID"); string part;
                    if (letra == null || !partPorLetra.TryGetValue(letra, out part)) continue;
                    int disco; if (!discoPorIdx.TryGetValue(part, out disco)) continue;
                    DiscoWmi alvo = Enumerable.FirstOrDefault(lista, z => z.Indice == disco); if (alvo == null) continue;
                    var s = Wmi.N(v, "Size"); var f = Wmi.N(v, "FreeSpace");
                    alvo.Volumes.Add(letra);
                    alvo.VolumesJson.Add(J.Obj(J.PS("letra", letra), J.PS("rotulo", Wmi.S(v, "VolumeName")), J.PS("sistema", Wmi.S(v, "FileSystem")),
                        J.PN("totalGB", s.HasValue ? (double?)Math.Round(s.Value / 1073741824.0, 1) : null),
                        J.PN("livreGB", f.HasValue ? (double?)Math.Round(f.Value / 1073741824.0, 1) : null),
                        J.PN("usoPct", (s.HasValue && f.HasValue && s.Value > 0) ? (double?)Math.Round((s.Value - f.Value) * 100.0 / s.Value, 1) : null)));
                }
            }
            catch { }
            return lista;
        }

        private static string NomeBarramento(double bt, string padrao)
        {
            switch ((int)bt)
            {
                case 1: return "SCSI"; case 3: return "ATA"; case 7: return "USB"; case 8: return "RAID";
                case 9: return "iSCSI"; case 10: return "SAS"; case 11: return "SATA"; case 12: return "SD";
                case 17: return "NVMe"; default: return padrao;
            }
        }

        private static string Unidade(SensorType t)
        {
            switch (t)
            {
                case SensorType.Voltage: return "V"; case SensorType.Current: return "A"; case SensorType.Power: return "W";
                case SensorType.Clock: return "MHz"; case SensorType.Temperature: return "°C"; case SensorType.Load: return "%";
                case SensorType.Frequency: return "Hz"; case SensorType.Fan: return "RPM"; case SensorType.Flow: return "L/h";
                case SensorType.Control: return "%"; case SensorType.Level: return "%"; case SensorType.Data: return "GB";
                case SensorType.SmallData: return "MB"; case SensorType.Throughput: return "B/s"; case SensorType.TimeSpan: return "s";
                case SensorType.Energy: return "mWh"; case SensorType.Noise: return "dBA"; case SensorType.Humidity: return "%";
                default: return "";
            }
        }

        private List<HwInfo> LerHardware()
        {
            var resultado = new List<HwInfo>();
            if (!LhmOk || _computer == null) return resultado;
            // Discos: atualiza quando o cliente está nas abas Discos/Resumo ou a cada 120 s
            bool comStorage = AbaCliente == "discos" || AbaCliente == "resumo" || (DateTime.Now - _ultimoStorage).TotalSeconds > 120;
            if (comStorage) _ultimoStorage = DateTime.Now;
            foreach (IHardware h in _computer.Hardware)
            {
                // Sub-hardware is updated together with its parent. A failure in one device skips
                // only that device.
                try { if (h.HardwareType == HardwareType.Storage && !comStorage) continue; h.Update(); foreach (IHardware sub in h.SubHardware) sub.Update(); }
                catch { }
            }
            foreach (IHardware h in _computer.Hardware)
            {
                var hw = new HwInfo { Name = h.Name, Type = h.HardwareType.ToString(), Id = h.Identifier != null ? h.Identifier.ToString() : "" };
                // Número no fim do identificador (cpu/0, gpu-nvidia/0...) — liga o hardware ao WMI (Win32_DiskDrive.Index).
                var mi = Regex.Match(hw.Id, @"(\d+)\s*$");
                if (mi.Success) hw.Index = int.Parse(mi.Groups[1].Value);
                AddSensores(hw, h, null);
                foreach (IHardware sub in h.SubHardware) AddSensores(hw, sub, sub.Name);
                resultado.Add(hw);
            }
            return resultado;
        }

        private void AddSensores(HwInfo destino, IHardware h, string prefixoSub)
        {
            foreach (ISensor s in h.Sensors)
            {
                // Sensors with no value, or with NaN or infinity, never reach the JSON.
                if (!s.Value.HasValue) continue;
                double v = s.Value.Value;
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                var x = new Sen();
                x.Hw = destino.Name; x.HwType = destino.Type; x.Type = s.SensorType.ToString();
                x.Name = s.Name; x.Unit = Unidade(s.SensorType); x.Value = Math.Round(v, 2);
                x.Min = s.Min.HasValue ? (double?)Math.Round(s.Min.Value, 2) : null;
                x.Max = s.Max.HasValue ? (double?)Math.Round(s.Max.Value, 2) : null;
                // The ID is type|hardware|sensor type|sensor name. Two sensors with the same name
                // and type on the same device get the same ID.
                x.Id = destino.Type + "|" + destino.Name + "|" + x.Type + "|" + x.Name;
                if (prefixoSub != null) x.Origem = prefixoSub; // de onde veio
                destino.Sensors.Add(x);
            }
        }

        // ------------------------------------------------------------- eventos Windows
        // Apenas ids reais de incidente, com nível crítico/atenção para a UI.
        private static readonly string[] FontesAvisoUteis = new[] { "disk", "Ntfs", "Display", "WHEA-Logger", "volmgr", "nvlddmkm", "amdkmdag", "igfxn" };
        private static readonly string[] FontesRuido = new[] { "dcom", "distributedcom", "esent", "schannel", "windowsupdateclient", "certificateservicesclient", "sidebyside", "perflib", "bits", "kernel-eventtracing", "eventtracing", "taskscheduler", "search", "time-service", "dnsapi", "dns-client", "netbt", "dhcp", "groupPolicy", "grouppolicy", "capi2", "msiinstaller", "user profile", "userpnp", "printservice", "winlogon", "bitlocker", "store", "sppsvc", "software protection", "wlan", "netwtw", "audit", "defender", "wininit", "gupdate" };

        public void LerEventos()
        {
            try
            {
                var grupos = new Dictionary<string, GrupoEvento>();
                var corte = DateTime.Now.AddDays(-EventosDias);
                int tela = 0, desl = 0, disco = 0, hw = 0, video = 0, serv = 0, prog = 0, total = 0, ignorados = 0;

                foreach (string logname in new[] { "System", "Application" })
                {
                    try
                    {
                        using (EventLog log = new EventLog(logname))
                        {
                            var entradas = log.Entries;
                            int n = entradas.Count;
                            // Walks from the newest entry backwards and reads at most 8000 entries
                            // per log. The break at the cutoff assumes the log is in chronological
                            // order. Old entries are never visited, so the 8000 cap bounds the
                            // work on huge logs.
                            for (int i = n - 1, varridos = 0; i >= 0 && varridos < 8000; i--)
                            {
                                EventLogEntry e;
                                // Entries can be overwritten while the log is being read. An
                                // unreadable entry is skipped and does not count toward the 8000.
                                try { e = entradas[i]; } catch { continue; }
                                varridos++;
                                // The first entry older than the window ends the scan of this log,
                                // because every entry before it is older still.
                                if (e.TimeGenerated < corte) break;
                                bool erro = e.EntryType == EventLogEntryType.Error;
                                string fonte = e.Source ?? "";
                                // Warnings count only from the sources in FontesAvisoUteis,
                                // matched as case-insensitive substrings. Every other warning and
                                // every information entry is dropped here.
                                bool avisoUtil = e.EntryType == EventLogEntryType.Warning
                                    && FontesAvisoUteis.Any(f => fonte.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0);
                                if (!erro && !avisoUtil) continue;

                                // Event Viewer shows only the low 16 bits of InstanceId as the
                                // event ID, and Classificar and the group key both compare against
                                // that. For example, an InstanceId of 2147483689 becomes 41.
                                long id = e.InstanceId & 0xFFFF;
                                string cat, nivel, explicacao;
                                Classificar(fonte, id, erro, out cat, out nivel, out explicacao);
                                // "outro" não alimenta os números nem a lista: só entra na contagem de outros erros.
                                if (cat == "outro") { ignorados++; continue; }
                                total++;
                                if (cat == "telaAzul") tela++;
                                else if (cat == "desligamento") desl++;
                                else if (cat == "disco") disco++;
                                else if (cat == "hardware") hw++;
                                else if (cat == "video") video++;
                                else if (cat == "servico") serv++;
                                else if (cat == "programa") prog++;
                                // Groups by source and event ID. Because the scan runs newest
                                // first, the message and explanation of a group come from its most
                                // recent occurrence.
                                string chave = fonte + "|" + id;
                                GrupoEvento g;
                                if (!grupos.TryGetValue(chave, out g))
                                {
                                    g = new GrupoEvento();
                                    g.Fonte = fonte; g.Id = id; g.Categoria = cat; g.Nivel = nivel;
                                    g.Ultimo = e.TimeGenerated; g.Log = logname; g.Explicacao = explicacao;
                                    try { g.Mensagem = Resumir(e.Message); } catch { g.Mensagem = null; }
                                    grupos[chave] = g;
                                }
                                g.Qtd++;
                                // This also keeps Ultimo at the newest time when the same key
                                // shows up again from the second log.
                                if (e.TimeGenerated > g.Ultimo) g.Ultimo = e.TimeGenerated;
                            }
                        }
                    }
                    catch { }
                }

                EvTelaAzul = tela; EvDesligamento = desl; EvDisco = disco; EvHardware = hw;
                EvVideo = video; EvServico = serv; EvPrograma = prog; EvTotal = total;

                // Critical groups come first, then the most frequent, then the most recent. Only
                // 25 groups reach the JSON, but the counters above still include every event.
                var principais = grupos.Values.OrderByDescending(g => g.Nivel == "critico" ? 1 : 0).ThenByDescending(g => g.Qtd).ThenByDescending(g => g.Ultimo).Take(25).ToList();
                var arr = new List<string>();
                foreach (var g in principais)
                    arr.Add(J.Obj(J.PS("fonte", g.Fonte), J.PN("id", g.Id), J.PS("categoria", g.Categoria), J.PS("nivel", g.Nivel),
                        J.PN("quantidade", g.Qtd), J.PS("ultimo", g.Ultimo.ToString("o")), J.PS("mensagem", g.Mensagem), J.PS("explicacao", g.Explicacao), J.PS("log", g.Log)));
                EventosJson = J.Obj(J.PB("lidos", true), J.PN("dias", EventosDias), J.PN("total", total), J.PN("telasAzuis", tela),
                    J.PN("desligamentosInesperados", desl), J.PN("errosDisco", disco), J.PN("errosHardware", hw), J.PN("errosVideo", video),
                    J.PN("errosServico", serv), J.PN("errosPrograma", prog), J.PN("outrosErros", ignorados), J.P("grupos", J.Arr(arr)));
                EventosLidos = true;
            }
            catch (Exception ex)
            {
                EventosJson = J.Obj(J.PB("lidos", false), J.PS("erro", ex.Message));
                // Set even on failure, so the summary stops showing "reading" and shows the error
                // JSON instead.
                EventosLidos = true;
            }
        }

        // Id = últimos 16 bits do InstanceId
        private static void Classificar(string fonte, long id, bool erro, out string categoria, out string nivel, out string explicacao)
        {
            // Anything not matched below stays "outro". For warnings the level defaults to
            // "informativo".
            categoria = "outro"; nivel = erro ? "atencao" : "informativo"; explicacao = null;
            string f = (fonte ?? "").ToLowerInvariant();
            // The order of these checks matters. Blue screen, shutdown, disk, WHEA and memory are
            // tested before the noise list, so a noise substring can never hide them. Video,
            // service and program come after the noise list, so noise wins for those.
            if (f.Contains("bugcheck") || (f.Contains("wer-systemerrorreporting") && id == 1001))
            { categoria = "telaAzul"; nivel = "critico"; explicacao = "Tela azul: o Windows travou de vez e reiniciou sozinho."; return; }
            if ((f.Contains("kernel-power") && (id == 41 || id == 42)) || (f.Contains("eventlog") && id == 6008))
            { categoria = "desligamento"; nivel = "critico"; explicacao = "O computador desligou ou reiniciou sem encerrar o Windows."; return; }
            // "disk" must match exactly. A source that merely contains "disk" does not land in
            // this category.
            if (f == "disk" || f.Contains("stornvme") || f.Contains("storahci") || f.Contains("iastor") || f.Contains("nvraid") || f.Contains("amdsata") || f.Contains("msahci") || f.Contains("storport"))
            { categoria = "disco"; nivel = "critico"; explicacao = "Erro de leitura ou gravação no disco — é o aviso mais comum antes de um disco falhar."; return; }
            // NTFS counts only as an error. An NTFS warning falls through to the later checks.
            if (f.Contains("ntfs") && erro)
            { categoria = "disco"; nivel = "critico"; explicacao = "O sistema de arquivos do disco apresentou corrupção (NTFS)."; return; }
            if (f.Contains("whea"))
            { categoria = "hardware"; nivel = "critico"; explicacao = "Erro de hardware detectado pelo processador (memória, CPU ou linha PCIe)."; return; }
            if (f.Contains("mem diagnostic") || f.Contains("memorydiagnostic"))
            { categoria = "hardware"; nivel = "critico"; explicacao = "O diagnóstico de memória do Windows registrou problema na RAM."; return; }
            // Fontes de ruído conhecidas não contam como defeito.
            foreach (string r in FontesRuido) if (f.Contains(r)) { categoria = "outro"; return; }
            if (f == "display" || f.Contains("nvlddmkm") || f.Contains("amdkmdag") || f.Contains("igfx") || f.Contains("amdwddm"))
            { categoria = "video"; nivel = "atencao"; explicacao = "O driver de vídeo parou e foi reiniciado (a tela pisca e volta)."; return; }
            if (f.Contains("service control manager"))
            { categoria = "servico"; nivel = "atencao"; explicacao = "Um serviço do Windows não iniciou ou parou de forma inesperada."; return; }
            if (f.Contains("application error") || f.Contains("application hang") || f.Contains(".net runtime"))
            { categoria = "programa"; nivel = "atencao"; explicacao = "Um programa fechou com erro."; }
        }

        private static string Resumir(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return null;
            string s = msg.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            while (s.IndexOf("  ") >= 0) s = s.Replace("  ", " ");
            s = s.Trim();
            // Placeholder texts that Windows writes when the event description is missing, in the
            // Portuguese and English UI. These yield no message.
            if (s.StartsWith("Não foi possível encontrar a descrição", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith("The description for Event ID", StringComparison.OrdinalIgnoreCase)) return null;
            // Caps the message at 260 characters: 257 characters plus "...".
            if (s.Length > 260) s = s.Substring(0, 257) + "...";
            return s;
        }

        public double? UltimaCpuTemp { get { return _rCpuTemp; } }

        public double? UltimaGpuTemp
        {
            get
            {
                // Reports the hot spot only when it is higher than the core temperature. If there
                // is no hot spot, or core temperature is known and not lower, the core value is
                // returned.
                if (!_rGpuHot.HasValue || (_rGpuTemp.HasValue && !(_rGpuHot.Value > _rGpuTemp.Value))) return _rGpuTemp;
                return _rGpuHot;
            }
        }

        public void Atualizar()
        {
            var hw = LerHardware();
            try { _json = Construir(hw); }
            catch (Exception ex) { _json = J.Obj(J.PB("pronto", false), J.PS("erro", ex.Message)); }
        }

        private static double? V(Sen s) { return s != null ? (double?)s.Value : null; }

        /// <summary>
        /// Lookup order: an exact name, then a name containing a pattern, then optionally the first
        /// sensor of the type. Returns null when hw is null.
        /// </summary>
        private static Sen Melhor(HwInfo hw, string tipo, string[] exatos, string[] contendo, bool primeiroSeNada)
        {
            if (hw == null) return null;
            Sen s = null;
            if (exatos != null) s = hw.Find(tipo, exatos);
            if (s == null && contendo != null) s = hw.FindLike(tipo, contendo);
            if (s == null && primeiroSeNada) s = hw.FirstOf(tipo);
            return s;
        }

        // Sensor principal de um objeto; se não achar, usa o valor alternativo do Windows
        private static string SenJson(string chave, Sen s, double? valorAlternativo, string fonteAlternativa)
        {
            // The sensor value wins. The Windows value is used only when no sensor was found, and
            // "fonte" stays null when neither exists.
            double? v = s != null ? (double?)s.Value : valorAlternativo;
            string fonte = s != null ? "sensor" : (v.HasValue ? fonteAlternativa : null);
            string sensor = s != null ? s.Name : null;
            return J.P(chave, J.Obj(J.PN("valor", v), J.PS("fonte", fonte), J.PS("sensor", sensor)));
        }

        private static List<string> ListaSensores(IEnumerable<Sen> sens)
        {
            var l = new List<string>();
            foreach (var s in sens) l.Add(s.ToJson());
            return l;
        }

        private static int? NumeroNoNome(string nome)
        {
            if (nome == null) return null;
            // Takes the number after '#'. For example, "CPU Core #3" gives 3. Names without '#'
            // give null.
            var m = Regex.Match(nome, @"#\s*(\d+)");
            return m.Success ? (int?)int.Parse(m.Groups[1].Value) : null;
        }

        private string Construir(List<HwInfo> hw)
        {
            var todos = new List<Sen>();
            foreach (var h in hw) todos.AddRange(h.Sensors);
            TotalSensores = todos.Count;
            // DiscoJson appends to these fields, so they must be cleared before MontarDiscos runs
            // on each refresh.
            _rItensDisco.Clear();
            _rPiorDisco = 0;

            var cpu = hw.FirstOrDefault(h => h.Type == "Cpu");
            var gpus = hw.Where(h => h.Type.StartsWith("Gpu")).ToList();
            var mem = hw.FirstOrDefault(h => h.Type == "Memory" && (h.Name == null || h.Name.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) < 0));
            var memVirtual = hw.FirstOrDefault(h => h.Type == "Memory" && h.Name != null && h.Name.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0);
            // When only the virtual memory device exists, it is used as the main one and the
            // separate virtual slot is cleared.
            if (mem == null) { mem = memVirtual; memVirtual = null; }
            var mobo = hw.FirstOrDefault(h => h.Type == "Motherboard");
            var discos = hw.Where(h => h.Type == "Storage").ToList();
            var bat = hw.FirstOrDefault(h => h.Type == "Battery");
            var extras = hw.Where(h => h.Type == "EmbeddedController" || h.Type == "Cooler" || h.Type == "Psu").ToList();

            // Reset before the Montar* calls. MontarGpus only raises the GPU values toward the
            // maximum across cards, so stale values would otherwise persist.
            _rCpuTemp = _rGpuTemp = _rGpuHot = _rVrm = _rRamPct = _rBatDeg = _rCpuLoad = _rGpuLoad = _rCmos = null;
            _rCmosEstimado = false;
            string cpuJson = MontarCpu(cpu);
            string gpuJson = MontarGpus(gpus);
            string ramJson = MontarRam(mem, memVirtual);
            string moboJson = MontarMobo(mobo, extras, cpu);
            // Must run before MontarResumo, which reads _rItensDisco and _rPiorDisco.
            string discosJson = MontarDiscos(discos);
            string batJson = MontarBateria(bat);

            // Column order is CPU temperature, CPU load, GPU temperature, GPU load. Media(0..3)
            // depends on that order.
            _hist.Add(new double?[] { _rCpuTemp, _rCpuLoad, _rGpuTemp, _rGpuLoad });
            while (_hist.Count > 60) _hist.RemoveAt(0);

            string maquina = MontarMaquina();
            string diag = MontarDiagnostico(cpu, todos.Count);
            var sens = ListaSensores(todos);
            // Sensores vindos do Windows: ficam visíveis na aba "Todos os sensores"
            sens.AddRange(SensoresDoWindows());

            return J.Obj(J.PB("pronto", true),
                J.PS("edicao", Program.Edicao), J.PS("nomePrograma", Program.Nome), J.PS("timestamp", DateTime.Now.ToString("o")),
                J.PB("admin", Program.IsAdmin),
                J.P("maquina", maquina), J.P("diagnostico", diag),
                J.P("cpu", cpuJson), J.P("gpus", gpuJson), J.P("ram", ramJson), J.P("placaMae", moboJson),
                J.P("discos", discosJson), J.P("bateria", batJson), J.P("resumo", ResumoJson = MontarResumo()),
                // Monitor do Estresse: não é sensor — é o estado calculado a partir dos sensores
                J.P("estresse", Estresse.Json()),
                // Modo Gamer: a página do cliente usa este booleano para trocar o botão Ligar/Restaurar.
                J.PB("modoGamerAtivo", File.Exists(Gamer.ArqBackup)),
                J.P("perguntasGamer", Gamer.Perguntas()),
                J.P("sensores", J.Arr(sens)));
        }

        // ---------------------------------------------------------------
        // Sensores que o Windows (WMI) expõe.
        // ---------------------------------------------------------------
        private List<string> SensoresDoWindows()
        {
            var r = new List<string>();
            Action<string, double?, string, string> add = (nome, valor, tipo, unidade) =>
            {
                if (!valor.HasValue) return;
                var x = new Sen();
                x.Hw = "Windows"; x.HwType = "Windows"; x.Type = tipo; x.Name = nome; x.Unit = unidade; x.Value = valor.Value; x.Origem = "windows";
                x.Id = x.Hw + "|" + x.Hw + "|" + x.Type + "|" + x.Name;
                r.Add(x.ToJson());
            };
            add("Uso da CPU (Windows)", Win.CargaTotalPct, "Load", "%");
            add("Núcleo mais ocupado (Windows)", Win.CargaNucleoMaxPct, "Load", "%");
            add("Clock da CPU (Windows)", Win.ClockAtualMHz, "Clock", "MHz");
            add("Temperatura da zona térmica (ACPI)", Win.AcpiTempC, "Temperature", "°C");
            if (Win.RamTotalGB.HasValue && Win.RamLivreGB.HasValue)
                add("Uso da memória (Windows)", Math.Round((Win.RamTotalGB.Value - Win.RamLivreGB.Value) * 100.0 / Win.RamTotalGB.Value, 1), "Load", "%");
            foreach (var d in Win.Discos) if (d.FalhaPrevista.HasValue) add("SMART — previsão de falha do disco " + d.Indice, d.FalhaPrevista.Value ? 1.0 : 0.0, "Factor", "");
            return r;
        }

        private string MontarCpu(HwInfo cpu)
        {
            string nomeCpu = cpu != null ? cpu.Name : Win.CpuNome;
            // The final true means the first temperature of any kind is used if no name matches.
            var temp = Melhor(cpu, "Temperature", new[] { "Core (Tctl/Tdie)", "Core (Tctl)", "Core (Tdie)", "CPU Package", "CPU Cores", "Core Max", "Core Average", "Package", "CPU Platform", "CPU Die (average)" }, new[] { "Package", "Tctl", "Tdie", "Core Max", "Average", "Core", "CPU" }, true);
            var tempAlta = cpu != null ? cpu.MaxOf("Temperature", null) : null;
            var clockMedio = Melhor(cpu, "Clock", new[] { "Core Average", "Cores (Average)", "CPU Core Average" }, new[] { "Average" }, false)
                             ?? (cpu != null ? cpu.MaxOf("Clock", s => s.Name == null || s.Name.IndexOf("Bus", StringComparison.OrdinalIgnoreCase) < 0) : null);
            var power = Melhor(cpu, "Power", new[] { "CPU Package", "Package", "CPU Total", "Package Power" }, new[] { "Package", "Total" }, false)
                       ?? (cpu != null ? cpu.MaxOf("Power", null) : null);
            var volt = Melhor(cpu, "Voltage", new[] { "Vcore", "CPU Core", "Core (SVI2 TFN)", "CPU VCore", "Voltage #1" }, new[] { "Vcore", "Core", "VID" }, true);
            var carga = Melhor(cpu, "Load", new[] { "CPU Total", "Total" }, new[] { "Total" }, false);
            var cargaMaxima = Melhor(cpu, "Load", new[] { "CPU Core Max", "Core Max" }, new[] { "Core Max" }, false) ?? (cpu != null ? cpu.MaxOf("Load", s => NumeroNoNome(s.Name).HasValue) : null);

            var cores = new Dictionary<int, double?[]>();
            if (cpu != null)
                foreach (var s in cpu.Sensors)
                {
                    var n = NumeroNoNome(s.Name);
                    // Per-thread sensors are ignored. For each core and type, the first sensor
                    // found wins.
                    if (n == null || s.Name.IndexOf("Thread", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    int k = n.Value;
                    if (!cores.ContainsKey(k)) cores[k] = new double?[3];
                    if (s.Type == "Load" && cores[k][0] == null) cores[k][0] = s.Value;
                    else if (s.Type == "Clock" && cores[k][1] == null) cores[k][1] = s.Value;
                    else if (s.Type == "Temperature" && cores[k][2] == null) cores[k][2] = s.Value;
                }

            var linhas = new List<string>();
            foreach (var n in cores.Keys.OrderBy(k => k))
                linhas.Add(J.Obj(J.PN("numero", n), J.PN("usoPct", cores[n][0]), J.PN("velocidadeMHz", cores[n][1]), J.PN("temperatura", cores[n][2])));

            var clockBus = cpu != null ? cpu.FindLike("Clock", new[] { "Bus" }) : null;

            // Without a CPU temperature sensor, the ACPI zone temperature becomes the reference
            // for the summary.
            _rCpuTemp = temp != null ? (double?)temp.Value : Win.AcpiTempC;
            _rCpuLoad = carga != null ? (double?)carga.Value : Win.CargaTotalPct;

            return J.Obj(
                J.PS("nome", string.IsNullOrEmpty(nomeCpu) ? "Processador" : nomeCpu),
                J.PS("nomeWindows", Win.CpuNome), J.PS("socket", Win.CpuSocket),
                J.PN("nucleosFisicos", Win.CpuNucleos), J.PN("threads", Win.CpuThreads), J.PN("clockMaximoMHz", Win.CpuMaxMHz),
                SenJson("temperatura", temp, Win.AcpiTempC, "Zona termica do Windows (ACPI)"), J.PN("temperaturaMaisAlta", V(tempAlta)),
                SenJson("velocidadeMHz", clockMedio, Win.ClockAtualMHz, "Contador de desempenho do Windows"),
                SenJson("potenciaW", power, null, null), SenJson("voltagem", volt, null, null),
                SenJson("usoPct", carga, Win.CargaTotalPct, "Contador de desempenho do Windows"),
                SenJson("nucleoMaisOcupadoPct", cargaMaxima, Win.CargaNucleoMaxPct, "Contador de desempenho do Windows"),
                J.PN("barramentoMHz", V(clockBus)),
                J.P("nucleos", J.Arr(linhas)),
                J.P("sensores", J.Arr(cpu != null ? ListaSensores(cpu.Sensors) : new List<string>())));
        }

        private string MontarGpus(List<HwInfo> gpus)
        {
            var lista = new List<string>();
            foreach (var g in gpus)
            {
                var temp = Melhor(g, "Temperature", new[] { "GPU Core", "GPU", "Core", "GPU Temperature" }, new[] { "Core", "GPU" }, true);
                var hot = Melhor(g, "Temperature", new[] { "GPU Hot Spot", "Hot Spot", "GPU Junction", "Junction" }, new[] { "Hot Spot", "Junction" }, false);
                var memt = Melhor(g, "Temperature", new[] { "GPU Memory Junction", "GPU VR Memory", "GPU Memory" }, new[] { "Memory" }, false);
                var cor = Melhor(g, "Clock", new[] { "GPU Core", "GPU Graphics", "Core" }, new[] { "Core", "Graphics" }, true);
                var mem = Melhor(g, "Clock", new[] { "GPU Memory" }, new[] { "Memory" }, false);
                var pw = Melhor(g, "Power", new[] { "GPU Package", "GPU Power", "GPU Total", "GPU PPT", "GPU SoC" }, new[] { "Package", "Total", "PPT", "GPU" }, true);
                var load = Melhor(g, "Load", new[] { "GPU Core", "D3D 3D", "GPU Utilization" }, new[] { "Core", "3D", "Graphics" }, false);
                var loadm = Melhor(g, "Load", new[] { "GPU Memory" }, new[] { "Memory" }, false);
                var vuse = Melhor(g, "SmallData", new[] { "GPU Memory Used", "D3D Dedicated Memory Used" }, new[] { "Memory Used" }, false);
                var vtot = Melhor(g, "SmallData", new[] { "GPU Memory Total" }, new[] { "Memory Total" }, false);
                var fan = Melhor(g, "Fan", new[] { "GPU Fan 1", "GPU Fan", "Fan" }, new[] { "Fan" }, true);
                var fanp = Melhor(g, "Control", new[] { "GPU Fan 1", "GPU Fan", "Fan" }, new[] { "Fan" }, true);
                var volt = Melhor(g, "Voltage", new[] { "GPU Core", "GPU Voltage" }, new[] { "Core", "GPU" }, true);
                // Across several GPUs, the summary keeps the highest load, temperature and hot
                // spot from any card.
                if (load != null && (!_rGpuLoad.HasValue || load.Value > _rGpuLoad.Value)) _rGpuLoad = load.Value;
                if (temp != null && (!_rGpuTemp.HasValue || temp.Value > _rGpuTemp.Value)) _rGpuTemp = temp.Value;
                if (hot != null && (!_rGpuHot.HasValue || hot.Value > _rGpuHot.Value)) _rGpuHot = hot.Value;
                string fab = g.Type == "GpuNvidia" ? "NVIDIA" : g.Type == "GpuAmd" ? "AMD" : g.Type == "GpuIntel" ? "Intel" : "Desconhecido";
                // Integrated graphics is detected by name only: Intel "Graphics", "Radeon(TM)", or
                // "Vega" together with "Graphics".
                bool integrada = (g.Type == "GpuIntel" && g.Name != null && g.Name.IndexOf("Graphics", StringComparison.OrdinalIgnoreCase) >= 0)
                    || (g.Name != null && (g.Name.IndexOf("Radeon(TM)", StringComparison.OrdinalIgnoreCase) >= 0 || (g.Name.IndexOf("Vega", StringComparison.OrdinalIgnoreCase) >= 0 && g.Name.IndexOf("Graphics", StringComparison.OrdinalIgnoreCase) >= 0)));
                lista.Add(J.Obj(J.PS("nome", g.Name), J.PS("fabricante", fab), J.PB("integrada", integrada),
                    SenJson("temperatura", temp, null, null), SenJson("pontoQuente", hot, null, null), SenJson("temperaturaMemoria", memt, null, null),
                    SenJson("velocidadeMHz", cor, null, null), SenJson("velocidadeMemoriaMHz", mem, null, null),
                    SenJson("potenciaW", pw, null, null), SenJson("usoPct", load, null, null), SenJson("usoVramPct", loadm, null, null),
                    SenJson("vramUsadaMB", vuse, null, null), SenJson("vramTotalMB", vtot, null, null),
                    SenJson("ventoinhaRPM", fan, null, null), SenJson("ventoinhaPct", fanp, null, null), SenJson("voltagem", volt, null, null),
                    J.P("sensores", J.Arr(ListaSensores(g.Sensors)))));
            }
            // Sem sensor da GPU (LibreHardwareMonitor não viu): ainda mostra placa/VRAM do WMI.
            if (lista.Count == 0)
            {
                foreach (var w in Win.GpusWmi)
                    lista.Add(J.Obj(J.P("apenasWindows", w), J.PB("semSensores", true)));
            }
            return J.Arr(lista);
        }

        private string MontarRam(HwInfo mem, HwInfo memVirtual)
        {
            var usada = Melhor(mem, "Data", new[] { "Memory Used" }, new[] { "Used" }, false);
            var livre = Melhor(mem, "Data", new[] { "Memory Available" }, new[] { "Available" }, false);
            var pct = Melhor(mem, "Load", new[] { "Memory" }, new[] { "Memory" }, false);
            var vus = Melhor(mem, "Data", new[] { "Virtual Memory Used" }, new[] { "Virtual" }, false);
            var vpct = Melhor(mem, "Load", new[] { "Virtual Memory" }, new[] { "Virtual" }, false);
            if (vus == null && memVirtual != null) vus = Melhor(memVirtual, "Data", new[] { "Memory Used" }, new[] { "Used" }, false);
            if (vpct == null && memVirtual != null) vpct = Melhor(memVirtual, "Load", new[] { "Memory" }, new[] { "Memory" }, false);

            double? usadaGB = V(usada);
            // Total = usada + livre; sem as duas leituras, usa o total informado pelo Windows.
            double? totalGB = (V(usada) != null && V(livre) != null) ? (double?)Math.Round(V(usada).Value + V(livre).Value, 2) : Win.RamTotalGB;
            double? pctRam = V(pct);
            // Used memory falls back to the Windows total minus free. The percentage is computed
            // only when the total is above zero.
            if (!usadaGB.HasValue && Win.RamTotalGB.HasValue && Win.RamLivreGB.HasValue) usadaGB = Math.Round(Win.RamTotalGB.Value - Win.RamLivreGB.Value, 2);
            if (!pctRam.HasValue && usadaGB.HasValue && totalGB.HasValue && totalGB.Value > 0) pctRam = Math.Round(usadaGB.Value * 100.0 / totalGB.Value, 1);
            _rRamPct = pctRam;

            return J.Obj(J.PN("usadaGB", usadaGB), J.PN("totalGB", totalGB), J.PN("livreGB", totalGB.HasValue && usadaGB.HasValue ? (double?)Math.Round(totalGB.Value - usadaGB.Value, 2) : Win.RamLivreGB), J.PN("usoPct", pctRam),
                J.PN("virtualUsadaGB", V(vus)), J.PN("virtualPct", V(vpct)), J.P("modulos", J.Arr(Win.ModulosRam)),
                J.P("sensores", J.Arr(ListaSensores(SensoresDe(mem, memVirtual)))));
        }

        private static List<Sen> SensoresDe(params HwInfo[] hws)
        {
            var r = new List<Sen>();
            foreach (var h in hws) if (h != null) r.AddRange(h.Sensors);
            return r;
        }

        private string MontarMobo(HwInfo mobo, List<HwInfo> extras, HwInfo cpu)
        {
            var todos = new List<Sen>();
            if (mobo != null) todos.AddRange(mobo.Sensors);
            foreach (var e in extras) todos.AddRange(e.Sensors);
            var temps = Enumerable.ToList(Enumerable.Where(todos, s => s.Type == "Temperature"));
            var vols = Enumerable.ToList(Enumerable.Where(todos, s => s.Type == "Voltage"));
            var fans = Enumerable.ToList(Enumerable.Where(todos, s => s.Type == "Fan"));
            var ctrls = Enumerable.ToList(Enumerable.Where(todos, s => s.Type == "Control"));

            Sen vrm = null;
            // Name patterns are tried in this order, and the first temperature matching the
            // earliest pattern wins.
            foreach (string p in new[] { "VRM", "VR MOS", "MOS", "VCore", "Vcore", "VR ", "SoC", "Chipset" })
            { vrm = Enumerable.FirstOrDefault(temps, s => s.Name != null && s.Name.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0); if (vrm != null) break; }
            Sen maior = null;
            foreach (var s in temps) if (maior == null || s.Value > maior.Value) maior = s;
            bool vrmEstimado = false;
            // With no named VRM, the hottest board temperature is used and marked as an estimate.
            // With no temperatures at all, both stay empty.
            if (vrm == null) { vrm = maior; vrmEstimado = (vrm != null); }

            var vcore = Enumerable.FirstOrDefault(vols, s => s.Name != null && (s.Name.IndexOf("Vcore", StringComparison.OrdinalIgnoreCase) >= 0 || s.Name.Equals("CPU Core", StringComparison.OrdinalIgnoreCase)));
            if (vcore == null && cpu != null) vcore = cpu.FindLike("Voltage", new[] { "Vcore", "Core" });
            // These are substring matches. For example, "+5" also matches a name containing "+5V
            // Standby".
            var v12 = Enumerable.FirstOrDefault(vols, s => s.Name != null && s.Name.IndexOf("+12", StringComparison.OrdinalIgnoreCase) >= 0);
            var v5 = Enumerable.FirstOrDefault(vols, s => s.Name != null && s.Name.IndexOf("+5", StringComparison.OrdinalIgnoreCase) >= 0);
            var v33 = Enumerable.FirstOrDefault(vols, s => s.Name != null && s.Name.IndexOf("+3.3", StringComparison.OrdinalIgnoreCase) >= 0);

            // A placa-mãe respondeu se expôs ao menos uma temperatura, voltagem ou ventoinha
            _rSuperIO = temps.Count > 0 || vols.Count > 0 || fans.Count > 0;
            _rVrm = vrm != null ? (double?)vrm.Value : null;

            // Bateria CMOS: canal de voltagem com nome de bateria (CMOS/VBAT)
            _rCmos = null;
            Sen cmos = null;
            foreach (var s in vols)
            {
                string nm = (s.Name ?? "").ToLowerInvariant();
                if (nm.IndexOf("cmos") >= 0 || nm.IndexOf("vbat") >= 0 || nm.IndexOf("3vbat") >= 0 || nm.IndexOf("battery") >= 0) { cmos = s; break; }
            }
            if (cmos != null)
            {
                double vv = cmos.Value;
                // Readings between 1.0 and 2.2 V are doubled and marked as estimated. For example,
                // 1.52 V becomes 3.04 V.
                if (vv > 1.0 && vv < 2.2) { vv = vv * 2.0; _rCmosEstimado = true; } // divisor 2:1 interno
                // Values outside 1.5–4.0 V after that adjustment are discarded, and no CMOS item
                // is shown.
                if (vv >= 1.5 && vv <= 4.0) _rCmos = Math.Round(vv, 2);
            }

            return J.Obj(
                J.PS("nome", mobo != null ? mobo.Name : (string.IsNullOrEmpty(Win.PlacaMae) ? null : (Win.PlacaMaeFabricante + " " + Win.PlacaMae).Trim())),
                J.PS("fabricante", Win.PlacaMaeFabricante),
                J.PS("modeloWindows", Win.PlacaMae), J.PS("bios", Win.Bios), J.PS("biosData", Win.BiosData),
                SenJson("vrmTemperatura", vrm, null, null), J.PB("vrmEstimado", vrmEstimado), SenJson("zonaMaisQuente", maior, null, null), SenJson("vcore", vcore, null, null),
                SenJson("linha12V", v12, null, null), SenJson("linha5V", v5, null, null), SenJson("linha33V", v33, null, null),
                J.P("bateriaCmos", J.Obj(J.PN("valor", _rCmos), J.PB("estimado", _rCmosEstimado), J.PB("bloqueado", false), J.PS("sensor", cmos != null ? cmos.Name : null))),
                J.P("temperaturas", J.Arr(ListaSensores(temps))), J.P("voltagens", J.Arr(ListaSensores(vols))),
                J.P("ventoinhas", J.Arr(ListaSensores(fans))), J.P("controles", J.Arr(ListaSensores(ctrls))));
        }

        // Cruza LHM × MSFT_PhysicalDisk × MSStorageDriver pelo número do disco.
        // Win32_DiskDrive.Index == MSFT_PhysicalDisk.DeviceId == mesmo eixo do numero do LHM.
        private string MontarDiscos(List<HwInfo> discosLhm)
        {
            var lista = new List<string>();
            var wmi = Win.Discos ?? new List<DiscoWmi>();
            var usados = new HashSet<DiscoWmi>();
            foreach (var d in discosLhm)
            {
                DiscoWmi w = null;
                if (d.Index >= 0) w = Enumerable.FirstOrDefault(wmi, z => z.Indice == d.Index);
                // Index matching comes first. The model-name fallback skips WMI disks that are
                // already paired, but the index match does not check that.
                if (w == null && !string.IsNullOrEmpty(d.Name)) w = Enumerable.FirstOrDefault(wmi, z => z.Modelo != null && !usados.Contains(z) && (z.Modelo.Equals(d.Name, StringComparison.OrdinalIgnoreCase) || d.Name.IndexOf(z.Modelo, StringComparison.OrdinalIgnoreCase) >= 0));
                if (w != null) usados.Add(w);
                lista.Add(DiscoJson(d, w));
            }
            // Discos só presentes no WMI entram também
            foreach (var w in wmi) if (!usados.Contains(w)) lista.Add(DiscoJson(null, w));
            return J.Arr(lista);
        }

        private string DiscoJson(HwInfo d, DiscoWmi w)
        {
            // Temperatura (do LHM)
            Sen temp = null;
            // Threshold sensors are excluded by name, and only values above 0 and up to 120 °C
            // count. The hottest remaining sensor is used.
            if (d != null) foreach (var s in d.Sensors) if (s.Type == "Temperature" && (s.Name == null || (s.Name.IndexOf("Warning", StringComparison.OrdinalIgnoreCase) < 0 && s.Name.IndexOf("Critical", StringComparison.OrdinalIgnoreCase) < 0 && s.Name.IndexOf("Threshold", StringComparison.OrdinalIgnoreCase) < 0)) && s.Value > 0 && s.Value <= 120) if (temp == null || s.Value > temp.Value) temp = s;

            var saud = Melhor(d, "Level", new[] { "Remaining Life" }, new[] { "Life" }, false);
            var sobr = Melhor(d, "Level", new[] { "Available Spare" }, new[] { "Spare" }, false);
            var usado = Melhor(d, "Load", new[] { "Used Space" }, new[] { "Used" }, false);
            var lida = Melhor(d, "Load", new[] { "Total Activity" }, new[] { "Activity" }, false);
            var lidoG = Melhor(d, "Data", new[] { "Data Read", "Total Bytes Read" }, new[] { "Read" }, false);
            var escG = Melhor(d, "Data", new[] { "Data Written", "Total Bytes Written", "Total Host Writes" }, new[] { "Written", "Writes" }, false);
            var taxaL = Melhor(d, "Throughput", new[] { "Read Rate" }, new[] { "Read" }, false);
            var taxaE = Melhor(d, "Throughput", new[] { "Write Rate" }, new[] { "Write" }, false);
            // Horas ligado / ciclos de liga-desliga — dizem se um "disco novo" já viveu muito
            Sen horas = null, ciclos = null, pct = null;
            if (d != null)
            {
                horas = d.Sensors.FirstOrDefault(s => s.Name != null && s.Name.Replace("-", " ").IndexOf("Power On Hours", StringComparison.OrdinalIgnoreCase) >= 0);
                ciclos = d.Sensors.FirstOrDefault(s => s.Name != null && (s.Name.IndexOf("Power Cycle", StringComparison.OrdinalIgnoreCase) >= 0 || s.Name.Replace("-", " ").IndexOf("Power On Count", StringComparison.OrdinalIgnoreCase) >= 0));
                pct = d.Sensors.FirstOrDefault(s => s.Name != null && s.Name.IndexOf("Percentage Used", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            double? tempV = V(temp);
            double? vida = V(saud);
            // Remaining life falls back to 100 − "Percentage Used" (never below 0), then to
            // available spare. For example, 7% used gives 93.
            if (vida == null && pct != null) vida = Math.Max(0, 100.0 - pct.Value);
            if (vida == null) vida = V(sobr);

            string estado = "Desconhecido";
            var motivos = new List<string>();
            bool prevista = (w != null && w.FalhaPrevista.HasValue && w.FalhaPrevista.Value);
            bool naoSaud = (w != null && w.Saude == "Não saudável");
            bool alerta = (w != null && w.Saude == "Alerta");
            // Precedence: an SMART prediction or "not healthy" gives risk; then Windows alert,
            // life below 50% or temperature of 60 °C or more gives attention. Any health data at
            // all gives "Bom".
            if (prevista || naoSaud) { estado = "Risco de falha"; if (prevista) motivos.Add("O SMART deste disco está prevendo falha — faça backup agora."); if (naoSaud) motivos.Add("O Windows marcou este disco como não saudável."); }
            else if (alerta || (vida.HasValue && vida.Value < 50) || (tempV.HasValue && tempV.Value >= 60)) { estado = "Atenção"; if (alerta) motivos.Add("O Windows marcou este disco em estado de alerta."); if (vida.HasValue && vida.Value < 50) motivos.Add("Vida útil restante em " + vida.Value.ToString("0") + "%."); if (tempV.HasValue && tempV.Value >= 60) motivos.Add("Temperatura alta (" + tempV.Value.ToString("0") + " °C). O ideal é ficar abaixo de 50 °C."); }
            else if ((w != null && (w.Saude == "Saudável" || w.FalhaPrevista.HasValue)) || vida.HasValue || tempV.HasValue) { estado = "Bom"; if (vida.HasValue) motivos.Add("Vida útil restante estimada em " + vida.Value.ToString("0") + "%."); if (tempV.HasValue) motivos.Add("Temperatura dentro do esperado."); if (motivos.Count == 0) motivos.Add("Nenhum problema relatado pelo Windows."); }
            else motivos.Add("Este disco não informou dados de saúde. Em pen drives, cartões e gavetas USB isso é normal.");
            // Added under every state, including after the "no health data" reason.
            if (!tempV.HasValue) motivos.Add("Este disco não informa temperatura ao Windows (comum em NVMe baratos, gavetas USB e alguns HDs antigos).");

            string nome = d != null ? d.Name : (w != null ? w.Modelo : "Disco");

            // Alimenta o resumo só com Atenção, Risco de falha ou disco quase cheio.
            if ((estado == "Atenção" || estado == "Risco de falha")
                || (usado != null && usado.Value >= 90))
            {
                if (estado == "Risco de falha")
                {
                    _rItensDisco.Add(ItemResumo("critico", "Disco com risco de falha: " + nome,
                        string.Join(" ", motivos.ToArray()),
                        "Faça backup dos arquivos AGORA (pendrive, HD externo ou nuvem) e troque este disco. Não deixe para depois: quando o disco para, os arquivos vão junto.",
                        "disco", "disco.risco:" + nome, 1));
                    // Risk always raises the worst disk level to 2. The attention branches only
                    // raise it to 1, so a critical disk seen earlier is kept.
                    _rPiorDisco = 2;
                }
                else if (estado == "Atenção")
                {
                    _rItensDisco.Add(ItemResumo("atencao", "Disco pedindo atenção: " + nome,
                        string.Join(" ", motivos.ToArray()),
                        "Faça um backup por garantia. Se estiver quente, melhore a ventilação; se a vida útil estiver baixa, já programe a troca do disco.",
                        "disco", "disco.atencao:" + nome, 1));
                    if (_rPiorDisco < 1) _rPiorDisco = 1;
                }
                else
                {
                    _rItensDisco.Add(ItemResumo("atencao", "Disco quase cheio: " + nome,
                        "Está com " + usado.Value.ToString("0") + "% do espaço ocupado. Acima de 90% o Windows fica lento e o SSD se desgasta mais rápido.",
                        "Libere espaço: esvazie a Lixeira, limpe a pasta Downloads e desinstale programas que não usa. Se não der, troque por um disco maior.",
                        "disco", "disco.cheio:" + nome, usado.Value));
                    if (_rPiorDisco < 1) _rPiorDisco = 1;
                }
            }
            string tipo = w != null ? w.Midia : null;
            if (string.IsNullOrEmpty(tipo) && d != null) { if (d.Id.IndexOf("nvme", StringComparison.OrdinalIgnoreCase) >= 0) tipo = "SSD NVMe"; else if (d.Id.IndexOf("ssd", StringComparison.OrdinalIgnoreCase) >= 0) tipo = "SSD"; else if (d.Id.IndexOf("hdd", StringComparison.OrdinalIgnoreCase) >= 0) tipo = "HD (disco mecanico)"; }
            // A known spindle speed overrides any type text found earlier.
            if (w != null && w.RpmRotacao.HasValue) tipo = "HD " + w.RpmRotacao.Value.ToString("0") + " RPM";
            // An NVMe interface upgrades the type to "SSD NVMe" only when it was "SSD" or unknown.
            if (w != null && string.Equals(w.Interface, "NVMe", StringComparison.OrdinalIgnoreCase)) { if (tipo == "SSD" || tipo == null) tipo = "SSD NVMe"; }
            return J.Obj(J.PS("nome", nome),
                J.PN("indice", d != null && d.Index >= 0 ? (double?)d.Index : (w != null && w.Indice >= 0 ? (double?)w.Indice : null)),
                J.PS("tipo", tipo), J.PS("interface", w != null ? w.Interface : null), J.PS("serial", w != null ? w.Serial : null), J.PS("firmware", w != null ? w.Firmware : null), J.PN("tamanhoGB", w != null ? w.TamanhoGB : null), J.PS("estado", estado), J.P("motivos", J.Arr(Enumerable.Select(motivos, m => J.Str(m)))), J.PS("saudeWindows", w != null ? w.Saude : null), J.P("falhaPrevista", (w != null && w.FalhaPrevista.HasValue) ? (w.FalhaPrevista.Value ? "true" : "false") : "null"),
                SenJson("temperatura", temp, null, null),
                J.PN("vidaRestantePct", vida), J.PN("spareDisponivelPct", V(sobr)), J.PN("espacoUsadoPct", V(usado)),
                J.PN("atividadePct", V(lida)), J.PN("lidoGB", V(lidoG)), J.PN("escritoGB", V(escG)),
                J.PN("leituraBps", V(taxaL)), J.PN("escritaBps", V(taxaE)),
                J.PN("horasLigado", V(horas)), J.PN("ciclosLigar", V(ciclos)),
                J.P("volumes", J.Arr(w != null ? w.VolumesJson : new List<string>())),
                J.P("sensores", J.Arr(d != null ? ListaSensores(d.Sensors) : new List<string>())));
        }

        private string MontarBateria(HwInfo bat)
        {
            if (bat == null)
            {
                // Sem bateria no LibreHardwareMonitor: tenta a Win32_Battery do Windows.
                var wb = Enumerable.FirstOrDefault(Wmi.Cim("SELECT EstimatedChargeRemaining,BatteryStatus,DesignVoltage FROM Win32_Battery"));
                if (wb == null) return "null";
                // The Win32_Battery fallback reports only the charge. Degradation is left unset,
                // so no battery wear item appears.
                return J.Obj(J.PS("nome", "Bateria"), J.PN("cargaPct", Wmi.N(wb, "EstimatedChargeRemaining")), J.P("sensores", "[]"));
            }
            var carga = Melhor(bat, "Level", new[] { "Charge Level" }, new[] { "Charge" }, false);
            var desg = Melhor(bat, "Level", new[] { "Degradation Level" }, new[] { "Degradation" }, false);
            var volt = bat.FirstOf("Voltage");
            var pot = bat.FirstOf("Power");
            var tempo = bat.FirstOf("TimeSpan");
            _rBatDeg = V(desg);
            return J.Obj(J.PS("nome", bat.Name), J.PN("cargaPct", V(carga)), J.PN("degradacaoPct", V(desg)), J.PN("voltagem", V(volt)), J.PN("potenciaW", V(pot)), J.PN("tempoRestanteSeg", V(tempo)), J.P("sensores", J.Arr(ListaSensores(bat.Sensors))));
        }

        private string MontarMaquina()
        {
            return J.Obj(J.PS("nome", Win.PcNome), J.PS("usuario", Win.Usuario), J.PS("fabricante", Win.Fabricante), J.PS("modelo", Win.Modelo),
                J.PS("tipo", Win.TipoMaquina), J.PS("so", Win.So), J.PS("soVersao", Win.SoVersao), J.PS("arquitetura", Win.Arquitetura),
                J.PN("uptimeHoras", Win.UptimeHoras), J.PS("pastaDados", Win.PastaDados), J.PN("porta", Program.Port));
        }

        private double? Media(int coluna)
        {
            double s = 0; int n = 0;
            foreach (var linha in _hist) { var v = linha[coluna]; if (v.HasValue) { s += v.Value; n++; } }
            // Needs at least 3 non-null samples. Otherwise it returns null and callers use the
            // current reading.
            return n >= 3 ? (double?)(s / n) : null;
        }

        // Helper de resumo: forma curta e forma com chave/valor.
        private static string ItemResumo(string nivel, string titulo, string detalhe, string solucao, string area)
        {
            return ItemResumo(nivel, titulo, detalhe, solucao, area, null, null);
        }

        private static string ItemResumo(string nivel, string titulo, string detalhe, string solucao, string area, string chave, double? valor)
        {
            return ItemResumo(nivel, titulo, detalhe, solucao, area, chave, valor, false);
        }

        // Corta o texto na primeira frase.
        private static string PrimeiraFrase(string t)
        {
            if (string.IsNullOrEmpty(t)) return t;
            int cut = t.IndexOfAny(new[] { '.', '!', '?' });
            // Cuts at the first '.', '!' or '?' only when it is not the first character and at
            // least two characters follow it. For example, "Ok. Sim" gives "Ok.".
            return (cut > 0 && cut < t.Length - 2) ? t.Substring(0, cut + 1) : t;
        }

        private static string ItemResumo(string nivel, string titulo, string detalhe, string solucao, string area, string chave, double? valor, bool piorMenor)
        {
            bool bloqueada = false;
            return J.Obj(J.PS("nivel", nivel), J.PS("titulo", titulo), J.PS("detalhe", detalhe), J.PS("solucao", solucao), J.PS("area", area),
                J.PS("chave", chave), J.PN("valor", valor), piorMenor ? J.PB("piorMenor", true) : null, bloqueada ? J.PB("solucaoBloqueada", true) : null);
        }

        private string MontarResumo()
        {
            var itens = new List<string>();
            // Starts from the disk level so that disk problems count toward the overall status.
            int pior = _rPiorDisco;
            // Only items added through add raise the overall level. Items added with itens.Add,
            // including the CMOS items, leave pior unchanged.
            Action<string, string, string, string, string, string, double?> add = (nivel, titulo, detalhe, solucao, area, chave, valor) =>
            {
                itens.Add(ItemResumo(nivel, titulo, detalhe, solucao, area, chave, valor));
                int p = nivel == "critico" ? 2 : nivel == "atencao" ? 1 : 0;
                if (p > pior) pior = p;
            };
            bool notebook = string.Equals(Win.TipoMaquina, "Notebook", StringComparison.OrdinalIgnoreCase);
            string dicaLimpeza = notebook
                ? "Leve para limpeza interna: cooler entupido de poeira e pasta térmica ressecada são a causa em 9 de cada 10 notebooks."
                : "Abra o gabinete, tire a poeira do cooler e das ventoinhas e troque a pasta térmica do processador.";

            // Contexto de uso: a temperatura certa depende de quanto o PC está trabalhando.
            if (_rCpuTemp.HasValue)
            {
                // Uses the history average when available. CPU load counts as 0 when it is
                // unknown, which selects the idle thresholds.
                double t = (Media(0) ?? _rCpuTemp.Value), c = (Media(1) ?? (_rCpuLoad.HasValue ? _rCpuLoad.Value : 0));
                string estado = c < 15 ? "praticamente parado (" + c.ToString("0") + "% de uso)" : c < 55 ? "em uso leve (" + c.ToString("0") + "%)" : "em uso pesado (" + c.ToString("0") + "%)";
                double alta, critico;
                // Thresholds rise with load and are higher for notebooks. For example, a desktop
                // at 40% load warns at 74 °C and is critical at 86 °C.
                if (c < 15) { alta = notebook ? 62 : 55; critico = notebook ? 75 : 68; }
                else if (c < 55) { alta = notebook ? 80 : 74; critico = notebook ? 90 : 86; }
                else { alta = notebook ? 88 : 84; critico = notebook ? 96 : 93; }
                string contexto = "Está em " + t.ToString("0") + " °C com o computador " + estado + ". ";
                if (t >= critico) add("critico", "Processador quente demais para o que está fazendo (" + t.ToString("0") + " °C)",
                    contexto + (c < 15 ? "Com o PC parado a temperatura deveria ficar abaixo de " + alta.ToString("0") + " °C. Estar assim sem fazer nada indica refrigeração comprometida." : "Mesmo trabalhando pesado o esperado é ficar abaixo de " + alta.ToString("0") + " °C nesta máquina."),
                    dicaLimpeza + (c < 15 ? " Confira também, na aba CPU, se algum programa está consumindo processador em segundo plano." : ""), "cpu", "cpu.temp", t);
                else if (t >= alta) add("atencao", "Processador mais quente do que o esperado (" + t.ToString("0") + " °C)",
                    contexto + "O ideal para esta situação é ficar abaixo de " + alta.ToString("0") + " °C.",
                    c < 15 ? "Limpe a poeira do cooler e veja na aba CPU se algo está rodando em segundo plano. Se estiver limpo e parado, a pasta térmica provavelmente ressecou." : "Limpe a poeira das ventoinhas e melhore a entrada de ar. Se o PC é antigo, programe a troca da pasta térmica.", "cpu", "cpu.temp", t);
                else itens.Add(ItemResumo("ok", "Temperatura do processador coerente com o uso (" + t.ToString("0") + " °C)", contexto + "Dentro do esperado.", "", "cpu"));
            }
            // Hot Spot: núcleo frio mas ponto quente da placa quente = pasta térmica/thermal pads da GPU ressecados.
            if (_rGpuHot.HasValue && _rGpuTemp.HasValue && (_rGpuHot.Value - _rGpuTemp.Value) >= 25)
                add("atencao", "Diferença alta entre núcleo e ponto quente da placa de vídeo", "São " + (_rGpuHot.Value - _rGpuTemp.Value).ToString("0") + " °C de diferença. Acima de uns 25 °C a pasta térmica costuma estar ressecada.", "Programe a troca da pasta térmica e das almofadas térmicas (thermal pads) da placa de vídeo.", "gpu", "gpu.hotspot", (_rGpuHot.Value - _rGpuTemp.Value));
            // Placa de vídeo: o limite também depende do uso.
            if (_rGpuTemp.HasValue)
            {
                double t = (Media(2) ?? _rGpuTemp.Value), c = (Media(3) ?? (_rGpuLoad.HasValue ? _rGpuLoad.Value : 0));
                string estado = c < 10 ? "sem trabalhar (" + c.ToString("0") + "% de uso)" : c < 50 ? "em uso leve (" + c.ToString("0") + "%)" : "em uso pesado (" + c.ToString("0") + "%)";
                double alta, critico;
                // Only the idle band differs for notebooks. Light and heavy use share the same
                // limits.
                if (c < 10) { alta = notebook ? 60 : 52; critico = notebook ? 72 : 65; }
                else if (c < 50) { alta = 75; critico = 85; }
                else { alta = 84; critico = 92; }
                string contexto = "Está em " + t.ToString("0") + " °C com a placa " + estado + ". ";
                if (t >= critico) add("critico", "Placa de vídeo quente demais para o que está fazendo (" + t.ToString("0") + " °C)",
                    contexto + (c < 10 ? "Parada, uma placa saudável fica abaixo de " + alta.ToString("0") + " °C." : "Mesmo em jogo o esperado é ficar abaixo de " + alta.ToString("0") + " °C."),
                    "Limpe as ventoinhas da placa (veja se todas giram) e melhore o fluxo de ar do gabinete. Se persistir, troque a pasta e os thermal pads da placa.", "gpu", "gpu.temp", t);
                else if (t >= alta) add("atencao", "Placa de vídeo mais quente do que o esperado (" + t.ToString("0") + " °C)",
                    contexto + "O ideal para esta situação é ficar abaixo de " + alta.ToString("0") + " °C.",
                    "Limpe a poeira das ventoinhas da placa e do gabinete.", "gpu", "gpu.temp", t);
                else itens.Add(ItemResumo("ok", "Temperatura da placa de vídeo coerente com o uso (" + t.ToString("0") + " °C)", contexto + "Dentro do esperado.", "", "gpu"));
            }
            if (_rVrm.HasValue && _rVrm.Value >= 85) add("critico", "VRM da placa-mãe muito quente (" + _rVrm.Value.ToString("0") + " °C)", "Os reguladores de energia que alimentam o processador estão no limite; isso causa travamento e desligamento.", "Limpe a poeira e direcione um ventilador para a região ao lado do processador. Se o PC tem overclock, desligue-o.", "mb", "mb.vrm", _rVrm.Value);
            else if (_rVrm.HasValue && _rVrm.Value >= 70) add("atencao", "VRM da placa-mãe aquecido (" + _rVrm.Value.ToString("0") + " °C)", "É a região que entrega energia ao processador.", "Melhore o fluxo de ar dentro do gabinete e limpe a poeira.", "mb", "mb.vrm", _rVrm.Value);

            // Sem o driver de leitura de sensores (PawnIO) o Windows não deixa nenhum programa ler
            // os sensores da placa-mãe.
            if (!Win.DriverSensores)
                add("atencao", "Este PC não tem o driver de leitura de sensores instalado", "Sem ele o Windows não deixa nenhum programa ler os sensores da placa-mãe (temperaturas, ventoinhas e voltagens) nem a temperatura interna do processador. Por isso essas informações aparecem vazias nesta máquina. É uma limitação do Windows, não um defeito do computador.", "Abra a aba Ferramentas > Sensores e clique em \"Instalar driver de sensores\". É gratuito, leva 10 segundos e depois basta fechar e abrir o MonitorPC de novo. Em notebooks e PCs de escritório esse é o motivo número 1 de a placa-mãe não aparecer.", "sistema", "sistema.driver", 1);
            else if (!_rSuperIO)
                add("atencao", "A placa-mãe desta máquina não informou sensores", "O driver de leitura está instalado, mas nenhum chip de monitoramento respondeu. " + (Win.IntegridadeMemoria ? "A \"Integridade de memória\" do Windows está LIGADA neste PC, e ela costuma bloquear justamente esse acesso." : "Em muitos notebooks e placas de escritório o fabricante simplesmente não expõe esse chip."), Win.IntegridadeMemoria ? "Desligue em Segurança do Windows > Segurança do dispositivo > Isolamento do núcleo > Integridade de memória, reinicie e abra o MonitorPC de novo." : "Não há o que corrigir: use a temperatura do processador, dos discos e da placa de vídeo, que continuam funcionando.", "mb", "mb.superio", 1);

            // Bateria CR2032 da placa-mãe: fraca abaixo de 2,7 V, começando a cair abaixo de 2,9 V.
            if (_rCmos.HasValue)
            {
                double vCmos = _rCmos.Value;
                string troca = "Compre uma bateria CR2032 (custa poucos reais em qualquer loja de informática ou supermercado). Com o computador DESLIGADO e o cabo de força tirado da tomada, empurre a trava da bateria redonda na placa-mãe, troque pela nova (lado escrito para cima), ligue e acerte a data e a hora no Windows.";
                if (vCmos < 2.7) itens.Add(ItemResumo("critico", "Bateria da placa-mãe fraca (" + vCmos.ToString("0.00").Replace('.', ',') + " V)", "Uma CR2032 nova marca cerca de 3,0 a 3,3 V. Abaixo de 2,7 V ela já está no fim: o relógio atrasa, o PC pode pedir F1 ao ligar, perder as configurações da BIOS e até esquecer a ordem de boot.", troca, "mb", "mb.cmos", vCmos, true));
                else if (vCmos < 2.9) itens.Add(ItemResumo("atencao", "Bateria da placa-mãe começando a cair (" + vCmos.ToString("0.00").Replace('.', ',') + " V)", "Ainda funciona, mas está abaixo dos 3 V de uma bateria nova. Se o relógio ou a data do PC começarem a atrasar, a causa é esta. É a peça mais barata do computador e a que mais causa \"relógio atrasado\" e configuração perdida.", "Troca preventiva: " + troca, "mb", "mb.cmos", vCmos, true));
                else itens.Add(ItemResumo("ok", "Bateria da placa-mãe boa (" + vCmos.ToString("0.00").Replace('.', ',') + " V)", "Dentro do esperado para uma CR2032 em bom estado (3,0 a 3,3 V).", "", "mb"));
            }

            if (_rRamPct.HasValue && _rRamPct.Value >= 92) add("critico", "Memória RAM no limite (" + _rRamPct.Value.ToString("0") + "%)", "Sem memória livre o Windows passa a usar o disco no lugar da RAM e tudo fica lento.", "Feche programas e abas do navegador que não está usando. Se isso acontece sempre, instale mais memória RAM (veja na aba Memória quantos slots estão livres).", "ram", "ram.uso", _rRamPct.Value);
            else if (_rRamPct.HasValue && _rRamPct.Value >= 82) add("atencao", "Memória RAM bastante ocupada (" + _rRamPct.Value.ToString("0") + "%)", "Está perto do limite.", "Feche o que não estiver usando; se for rotina, considere mais um pente de RAM.", "ram", "ram.uso", _rRamPct.Value);
            else if (_rRamPct.HasValue) itens.Add(ItemResumo("ok", "Memória RAM folgada (" + _rRamPct.Value.ToString("0") + "% em uso)", "", "", "ram"));

            // Itens de disco já construídos em MontarDiscos
            itens.AddRange(_rItensDisco);
            if (_rItensDisco.Count == 0) itens.Add(ItemResumo("ok", "Discos sem alerta de saúde", "Nenhum disco reportou falha, desgaste alto ou falta de espaço.", "", "disco"));

            if (_rBatDeg.HasValue && _rBatDeg.Value >= 40) add("critico", "Bateria bastante desgastada (" + _rBatDeg.Value.ToString("0") + "% perdidos)", "A bateria segura bem menos carga do que quando era nova.", "Providencie a troca da bateria. Até lá, use o notebook na tomada.", "bateria", "bateria.desgaste", _rBatDeg.Value);
            else if (_rBatDeg.HasValue && _rBatDeg.Value >= 20) add("atencao", "Bateria com desgaste de " + _rBatDeg.Value.ToString("0") + "%", "Desgaste normal com o tempo, mas já perceptível.", "Evite deixar 100% na tomada o dia inteiro e não deixe descarregar até zero com frequência.", "bateria", "bateria.desgaste", _rBatDeg.Value);

            // 336 h is 14 days. The value reported is in days.
            if (Win.UptimeHoras.HasValue && Win.UptimeHoras.Value >= 336) add("atencao", "Windows ligado há " + (Win.UptimeHoras.Value / 24.0).ToString("0") + " dias sem reiniciar", "Depois de muitos dias ligado o sistema costuma ficar lento e com atualizações pendentes.", "Salve o que estiver aberto e reinicie o computador.", "sistema", "sistema.uptime", Win.UptimeHoras.Value / 24);
            if (!Program.IsAdmin) add("atencao", "O MonitorPC está sem permissão de administrador", "Sem ela o Windows não deixa ler temperatura, voltagem e energia do processador.", "Clique com o botão direito no ícone perto do relógio, escolha Sair, abra o MonitorPC de novo e clique em Sim na pergunta do Windows.", "sistema", "sistema.admin", 1);

            if (!EventosLidos) itens.Add(ItemResumo("ok", "Lendo os registros de erro do Windows...", "Isso leva alguns segundos na primeira vez.", "", "eventos"));
            else
            {
                // These items are only built after LerEventos has finished at least once.
                if (EvTelaAzul > 0) add("critico", EvTelaAzul + " tela(s) azul nos últimos " + EventosDias + " dias", "O Windows travou de vez e reiniciou sozinho. Quase sempre é memória RAM, driver de vídeo ou superaquecimento.", "1) Teste a memória: tecla Windows, digite 'Diagnóstico de Memória do Windows' e mande reiniciar e verificar. 2) Reinstale o driver de vídeo pelo site do fabricante. 3) Confira as temperaturas nesta tela. Se continuar, teste com um pente de RAM por vez.", "eventos", "ev.telaAzul", EvTelaAzul);
                if (EvDesligamento > 0) add("critico", EvDesligamento + " desligamento(s) inesperado(s)", "O PC apagou sem encerrar o Windows. Isso danifica arquivos com o tempo.", "Verifique a tomada, o cabo de força e o estabilizador/nobreak. Se estiverem ok, a fonte do PC pode estar fraca ou o processador superaquecendo.", "eventos", "ev.desligamento", EvDesligamento);
                if (EvDisco > 0) add("critico", EvDisco + " erro(s) de disco no registro do Windows", "O Windows não conseguiu ler ou gravar no disco. Este é o aviso mais comum ANTES de um disco morrer.", "Faça backup dos arquivos importantes hoje mesmo. Depois troque o cabo SATA e teste em outra porta; se os erros continuarem, troque o disco (veja na aba Discos qual está marcado).", "eventos", "ev.disco", EvDisco);
                if (EvHardware > 0) add("critico", EvHardware + " erro(s) de hardware (WHEA)", "O próprio processador acusou erro de memória, CPU ou da linha PCIe da placa de vídeo.", "Desligue overclock/XMP na BIOS, reencaixe os pentes de memória e a placa de vídeo (com o PC fora da tomada) e teste a RAM com o Diagnóstico de Memória do Windows.", "eventos", "ev.hardware", EvHardware);
                if (EvVideo > 0) add("atencao", EvVideo + " reinicializações do driver de vídeo", "A tela pisca ou fica preta por um instante e volta: o driver travou e se recuperou.", "Baixe o driver mais novo no site da NVIDIA/AMD/Intel e instale marcando 'instalação limpa'. Limpe também as ventoinhas da placa.", "eventos", "ev.video", EvVideo);
                // Service and program failures need at least 5 and 10 events in the window. Below
                // that, they are not reported.
                if (EvServico >= 5) add("atencao", EvServico + " falhas de serviços do Windows", "Algum componente do sistema não está iniciando corretamente.", "Abra o Prompt de Comando como administrador e rode: sfc /scannow. Depois reinicie o PC.", "eventos", "ev.servico", EvServico);
                if (EvPrograma >= 10) add("atencao", EvPrograma + " fechamentos de programa com erro", "Muitos programas travando podem ser só software, mas também memória ou disco com defeito.", "Reinstale o programa que mais trava. Se forem vários diferentes, teste a memória RAM e o disco.", "eventos", "ev.programa", EvPrograma);
                // The "no serious errors" item ignores video, service and program events.
                if (EvTelaAzul == 0 && EvDesligamento == 0 && EvDisco == 0 && EvHardware == 0) itens.Add(ItemResumo("ok", "Nenhum erro grave nos registros do Windows", "Sem tela azul, desligamento inesperado, erro de disco ou de hardware nos últimos " + EventosDias + " dias.", "", "eventos"));
            }

            int bloq = 0;
            string status = pior == 2 ? "critico" : pior == 1 ? "atencao" : "ok";
            string frase = pior == 2 ? "Foi encontrado pelo menos um problema sério nesta máquina. Veja o que fazer em cada item abaixo." : pior == 1 ? "A máquina está funcionando, mas há pontos que merecem atenção." : "Nenhum problema encontrado: a máquina está saudável.";
            return J.Obj(J.PS("status", status), J.PS("frase", frase), J.PN("itensBloqueados", bloq), J.P("itens", J.Arr(itens)), J.P("eventos", EventosJson));
        }

        // JSON de eventos sem a lista de grupos.
        private string EventosResumidos()
        {
            string s = EventosJson;
            if (string.IsNullOrEmpty(s) || s == "null") return s;
            int i = s.IndexOf("\"grupos\"", StringComparison.Ordinal);
            // Assumes "grupos" is the last key of EventosJson. Everything from that key on is
            // replaced and the object is closed again.
            return i < 0 ? s : s.Substring(0, i) + "\"detalheBloqueado\":true,\"grupos\":[]}";
        }

        private string MontarDiagnostico(HwInfo cpu, int totalSensores)
        {
            var msgs = new List<string>();
            // Any CPU temperature, power or clock sensor counts as proof that the direct reading
            // works.
            bool dadosCpu = cpu != null && (cpu.FirstOf("Temperature") != null || cpu.FirstOf("Power") != null || cpu.FirstOf("Clock") != null);
            if (!Program.IsAdmin) msgs.Add("O MonitorPC não está rodando como administrador. Temperatura, voltagem, energia e velocidade real do processador ficam indisponíveis. Feche pelo ícone da bandeja, abra de novo e aceite a permissão do Windows.");
            if (!LhmOk) msgs.Add("Não foi possível iniciar a leitura direta de sensores" + (string.IsNullOrEmpty(LhmErro) ? "" : " (" + LhmErro + ")") + ". Os valores abaixo vêm do próprio Windows.");
            else if (Program.IsAdmin && !Win.DriverSensores) msgs.Add("Este PC não tem o driver de leitura de sensores (PawnIO) instalado — por isso a placa-mãe e a temperatura do processador não aparecem. Instale pela aba Ferramentas > Sensores; é gratuito e rápido.");
            else if (Program.IsAdmin && !dadosCpu) msgs.Add("O driver de leitura de sensores não carregou nesta máquina. Isso costuma acontecer quando a 'Integridade de memória' está ligada (Segurança do Windows > Segurança do dispositivo > Isolamento do núcleo) ou quando o antivírus bloqueia o driver. Enquanto isso, o MonitorPC mostra os dados que o próprio Windows fornece.");
            if (dadosCpu && cpu.FirstOf("Temperature") == null) msgs.Add("Este processador não expõe sensor de temperatura. Alguns modelos antigos e alguns notebooks simplesmente não informam esse dado.");
            if (totalSensores == 0 && LhmOk) msgs.Add("Nenhum sensor foi encontrado. Tente executar como administrador.");
            return J.Obj(J.PB("admin", Program.IsAdmin), J.PB("leituraDireta", LhmOk),
                J.PB("driverSensores", dadosCpu), J.PB("driverInstalado", Win.DriverSensores), J.PB("integridadeMemoria", Win.IntegridadeMemoria), J.PB("placaMaeRespondeu", _rSuperIO), J.PN("totalSensores", totalSensores), J.P("mensagens", J.Arr(Enumerable.Select(msgs, m => J.Str(m)))));
        }
    }
}
