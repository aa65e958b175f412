/*
 * Holds, as plain public fields, machine data gathered without a sensor driver; nullable numbers
 * stay null when a reading is missing, and the three lists start empty so callers can add to them
 * without null checks.
 */
using System.Collections.Generic;

namespace MonitorPC
{
    // O que o próprio Windows informa (WMI, contadores, registro), sem driver de sensores.
    internal class InfoWindows
    {
        public string PastaDados;
        public bool DriverSensores, IntegridadeMemoria;
        public string PastaPawnIO;
        public string Fabricante, Modelo, PcNome, Usuario, TipoMaquina;
        public string So, SoVersao, Arquitetura;
        public double? RamTotalGB, RamLivreGB, UptimeHoras;
        public string PlacaMaeFabricante, PlacaMae, Bios, BiosData;
        public string CpuNome, CpuSocket;
        public double? CpuMaxMHz, CpuNucleos, CpuThreads;
        public double? CargaTotalPct, CargaNucleoMaxPct, ClockAtualMHz, AcpiTempC;
        public List<string> GpusWmi = new List<string>();
        public List<string> ModulosRam = new List<string>();
        public List<DiscoWmi> Discos = new List<DiscoWmi>();
    }
}
