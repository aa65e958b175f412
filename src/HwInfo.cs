using System;
using System.Collections.Generic;

namespace MonitorPC
{
    // Um dispositivo lido pelo LibreHardwareMonitor, com os sensores dele e dos sub-dispositivos.
    internal class HwInfo
    {
        public string Name, Type, Id;
        public int Index = -1;
        public List<Sen> Sensors = new List<Sen>();

        // Primeiro sensor do tipo cujo nome é exatamente um dos nomes, na ordem dada.
        public Sen Find(string tipo, string[] nomes)
        {
            foreach (string n in nomes)
                foreach (Sen s in Sensors)
                    if (s.Type == tipo && string.Equals(s.Name, n, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        // Primeiro sensor do tipo cujo nome contém um dos trechos, na ordem dada.
        public Sen FindLike(string tipo, string[] trechos)
        {
            foreach (string t in trechos)
                foreach (Sen s in Sensors)
                    if (s.Type == tipo && s.Name != null && s.Name.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return s;
            return null;
        }

        public Sen FirstOf(string tipo)
        {
            foreach (Sen s in Sensors) if (s.Type == tipo) return s;
            return null;
        }

        public Sen MaxOf(string tipo, Func<Sen, bool> filtro)
        {
            Sen m = null;
            foreach (Sen s in Sensors)
                if (s.Type == tipo && (filtro == null || filtro(s)) && (m == null || s.Value > m.Value)) m = s;
            return m;
        }
    }
}
