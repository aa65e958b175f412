using System.Collections.Generic;

namespace MonitorPC
{
    // Um disco físico como o WMI o descreve (Win32_DiskDrive + MSFT_PhysicalDisk + SMART).
    internal class DiscoWmi
    {
        public int Indice = -1;
        public string Modelo, Serial, Firmware, Interface, Midia, Particoes, Saude;
        public double? TamanhoGB, RpmRotacao;
        public bool? FalhaPrevista;
        public List<string> Volumes = new List<string>();
        public List<string> VolumesJson = new List<string>();
    }
}
