/*
 * Runs WQL queries and reads properties of the returned objects, swallowing every error: a failed
 * query gives an empty list and a missing or unconvertible property gives null, so callers test
 * for null instead of catching exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

namespace MonitorPC
{
    // Consultas WMI que nunca lançam exceção: sem resposta, a lista volta vazia.
    internal static class Wmi
    {
        /// <summary>
        /// Shortcut for queries in the root\cimv2 namespace.
        /// </summary>
        public static List<ManagementBaseObject> Cim(string wql) { return Query(@"root\cimv2", wql); }

        public static List<ManagementBaseObject> Query(string ns, string wql)
        {
            List<ManagementBaseObject> r = new List<ManagementBaseObject>();
            try
            {
                ManagementObjectSearcher busca = new ManagementObjectSearcher(ns, wql);
                // The results are copied inside the try, so an error partway through enumeration
                // is swallowed too, and the objects read before it are still returned.
                foreach (ManagementBaseObject o in busca.Get()) r.Add(o);
            }
            catch { }
            return r;
        }

        private static object Valor(ManagementBaseObject o, string prop)
        {
            if (o == null) return null;
            try { return o[prop]; } catch { return null; }
        }

        // Listas (ChassisTypes...) vêm juntas por vírgula.
        public static string S(ManagementBaseObject o, string prop)
        {
            object v = Valor(o, prop);
            if (v == null) return null;
            Array a = v as Array;
            // Each array element is converted with the invariant culture and joined with commas,
            // e.g. an array holding 3 and 10 gives "3,10".
            if (a != null && !(v is string))
            {
                List<string> l = new List<string>();
                foreach (object x in a) l.Add(Convert.ToString(x, CultureInfo.InvariantCulture));
                return string.Join(",", l.ToArray());
            }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static double? N(ManagementBaseObject o, string prop)
        {
            object v = Valor(o, prop);
            // A value that cannot be converted, such as non-numeric text, gives null rather than
            // an exception.
            try { return v == null ? (double?)null : Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        public static bool? B(ManagementBaseObject o, string prop)
        {
            object v = Valor(o, prop);
            try { return v == null ? (bool?)null : Convert.ToBoolean(v, CultureInfo.InvariantCulture); }
            catch { return null; }
        }
    }
}
