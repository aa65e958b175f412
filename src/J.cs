/*
 * Builds JSON text by string concatenation: Str escapes a string literal, the P functions each
 * give one ready "name":value pair, and Obj and Arr join such pieces into an object or array, so
 * results nest as raw text with no parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MonitorPC
{
    // Monta JSON à mão: cada função devolve um pedaço pronto ("nome":valor) e Obj/Arr juntam.
    internal static class J
    {
        public static string Str(string s)
        {
            if (s == null) return "null";
            StringBuilder sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        public static string P(string nome, string jsonCru)
        {
            // A null or empty raw value is written as null, so a pair never ends in a bare colon.
            return Str(nome) + ":" + (string.IsNullOrEmpty(jsonCru) ? "null" : jsonCru);
        }

        public static string PS(string nome, string valor) { return P(nome, Str(valor)); }

        public static string PN(string nome, double? valor)
        {
            // NaN e infinito nao existem em JSON: viram null.
            if (!valor.HasValue || double.IsNaN(valor.Value) || double.IsInfinity(valor.Value)) return P(nome, "null");
            // The round-trip format with the invariant culture always uses a dot and enough digits
            // to read back the same double, e.g. 1.5 gives 1.5 on any locale.
            return P(nome, valor.Value.ToString("R", CultureInfo.InvariantCulture));
        }

        public static string PB(string nome, bool valor) { return P(nome, valor ? "true" : "false"); }

        // Partes null ficam de fora (campos opcionais).
        public static string Obj(params string[] partes)
        {
            List<string> l = new List<string>();
            foreach (string p in partes) if (p != null) l.Add(p);
            return "{" + string.Join(",", l.ToArray()) + "}";
        }

        public static string Arr(IEnumerable<string> itens)
        {
            List<string> l = new List<string>();
            // Null items become the JSON null literal, and a null sequence gives [].
            if (itens != null) foreach (string i in itens) l.Add(i ?? "null");
            return "[" + string.Join(",", l.ToArray()) + "]";
        }
    }
}
