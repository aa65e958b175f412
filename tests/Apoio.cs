using System;
using System.IO;
using System.Text;
using MonitorPC;
using Xunit;

// Os substitutos e as classes estáticas (Tarefa, Estresse...) são únicos no processo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonitorPC.Tests
{
    // Pasta de dados temporária e chamadas ao servidor do painel sem rede.
    internal static class Apoio
    {
        // A raiz do repositório (tests/bin/Debug/net48 fica quatro níveis abaixo).
        public static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        // O EventLog do Mono passa a gravar numa pasta temporária; a pasta de dados também.
        static Apoio()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + NovaPasta());
            Program.PastaDados = NovaPasta();
        }

        public static void Iniciar() { }

        public static string NovaPasta()
        {
            string p = Path.Combine(Path.GetTempPath(), "monitorpc-teste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p);
            return p;
        }

        public static string Get(string caminho, string consulta, out int status)
        {
            string tipo; byte[] saida;
            Servidor.Local("GET", caminho, consulta, null, out status, out tipo, out saida);
            return Encoding.UTF8.GetString(saida);
        }

        public static string Get(string caminho, string consulta = "")
        {
            int status;
            return Get(caminho, consulta, out status);
        }
    }
}
