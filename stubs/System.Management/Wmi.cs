// Substituto (stand-in) do WMI (System.Management) para rodar fora do Windows. Responde a
// "SELECT ... FROM Classe [WHERE Prop=Valor]" com objetos lidos de um arquivo de texto apontado
// pela variável de ambiente MONITORPC_WMI, relido a cada consulta. Formato:
//   [namespace Classe]      começa um objeto (namespace como root\cimv2, sem \\.\)
//   Propriedade=valor       uma por linha
// Linhas vazias e começadas por # são ignoradas.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string nome]
        {
            get
            {
                object v;
                if (Props.TryGetValue(nome, out v)) return v;
                throw new ManagementException("Propriedade inexistente: " + nome);
            }
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string msg) : base(msg) { }
    }

    public class ManagementObjectCollection : List<ManagementBaseObject> { }

    public class ManagementObjectSearcher
    {
        private readonly string _ns, _wql;

        public ManagementObjectSearcher(string scope, string wql) { _ns = Normalizar(scope); _wql = wql; }

        private static string Normalizar(string ns)
        {
            ns = ns.Trim();
            if (ns.StartsWith(@"\\")) ns = ns.Substring(ns.IndexOf('\\', 2) + 1);
            return ns.ToLowerInvariant();
        }

        public ManagementObjectCollection Get()
        {
            // Only SELECT fields FROM Class with at most one WHERE Prop=value equality is
            // understood; other WQL that System.Management accepts, such as AND or LIKE, throws
            // ManagementException in this stub.
            Match m = Regex.Match(_wql, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?([^']*?)'?\s*)?$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Consulta inválida");
            string classe = m.Groups[2].Value;
            List<string> campos = new List<string>();
            foreach (string c in m.Groups[1].Value.Split(',')) campos.Add(c.Trim());
            ManagementObjectCollection r = new ManagementObjectCollection();
            foreach (KeyValuePair<string, ManagementBaseObject> o in Ler())
            {
                if (!string.Equals(o.Key, _ns + " " + classe, StringComparison.OrdinalIgnoreCase)) continue;
                object w;
                if (m.Groups[3].Success && !(o.Value.Props.TryGetValue(m.Groups[3].Value, out w) && string.Equals((string)w, m.Groups[4].Value, StringComparison.OrdinalIgnoreCase))) continue;
                ManagementBaseObject sel = new ManagementBaseObject();
                // Campo pedido e ausente no arquivo vem null, como no WMI; "*" traz todos.
                foreach (string c in campos.Contains("*") ? new List<string>(o.Value.Props.Keys) : campos)
                    sel.Props[c] = o.Value.Props.TryGetValue(c, out w) ? w : null;
                r.Add(sel);
            }
            return r;
        }

        private static List<KeyValuePair<string, ManagementBaseObject>> Ler()
        {
            List<KeyValuePair<string, ManagementBaseObject>> lista = new List<KeyValuePair<string, ManagementBaseObject>>();
            string arquivo = Environment.GetEnvironmentVariable("MONITORPC_WMI");
            if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo)) throw new ManagementException("Serviço WMI indisponível");
            ManagementBaseObject atual = null;
            foreach (string bruta in File.ReadAllLines(arquivo))
            {
                string linha = bruta.Trim();
                if (linha.Length == 0 || linha.StartsWith("#")) continue;
                if (linha.StartsWith("[") && linha.EndsWith("]"))
                {
                    string[] p = linha.Substring(1, linha.Length - 2).Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    atual = new ManagementBaseObject();
                    lista.Add(new KeyValuePair<string, ManagementBaseObject>(Normalizar(p[0]) + " " + p[1].Trim(), atual));
                    continue;
                }
                int igual = linha.IndexOf('=');
                // Every value is kept as a string, whereas real WMI gives typed values such as
                // integers, booleans and arrays.
                if (atual != null && igual > 0) atual.Props[linha.Substring(0, igual).Trim()] = linha.Substring(igual + 1).Trim();
            }
            return lista;
        }
    }
}
