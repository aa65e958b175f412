using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MonitorPC.Tests
{
    public class InstalacaoTests
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // O instalador roda de uma pasta que só tem o executável: as bibliotecas vão dentro dele.
        static readonly string Exe = Path.Combine(Apoio.NovaPasta(), "MonitorPC.exe");
        static InstalacaoTests() { File.Copy(Path.Combine(Apoio.Raiz, "src/bin/Debug/net48/MonitorPC.exe"), Exe); }

        static string ValorRun()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Run)) return k == null ? null : k.GetValue(Program.Nome) as string;
        }

        static void Esperar(Func<bool> cond)
        {
            for (int i = 0; i < 150 && !cond(); i++) Thread.Sleep(200);
            Assert.True(cond());
        }

        // Um processo encerrado pode continuar uns segundos como zumbi até o init recolher.
        static bool Vivo(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return false; }
        }

        static void Rodar(string inst, string dados, string args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false };
            psi.EnvironmentVariables["MONITORPC_SENSORES"] = Path.Combine(Apoio.Raiz, "stubs/amostra/sensores.txt");
            psi.EnvironmentVariables["MONITORPC_WMI"] = Path.Combine(Apoio.Raiz, "stubs/amostra/wmi.txt");
            psi.EnvironmentVariables["MONITORPC_INSTALACAO"] = inst;
            psi.EnvironmentVariables["MONITORPC_DADOS"] = dados;
            Process p = Process.Start(psi);
            Assert.True(p.WaitForExit(60000));
        }

        [Fact]
        public void InstalarMantemOAgenteRodandoEDesinstalarRemoveTudo()
        {
            string inst = Path.Combine(Apoio.NovaPasta(), "MonitorPC"), dados = Path.Combine(Apoio.NovaPasta(), "dados");
            string pids = Path.Combine(dados, "guardiao.pid");
            Rodar(inst, dados, "--instalar --silencioso");
            try
            {
                Assert.Equal(new[] { "MonitorPC.exe" }, Directory.GetFiles(inst).Select(Path.GetFileName));
                Assert.Equal("\"" + Path.Combine(inst, "MonitorPC.exe") + "\" --guardiao", ValorRun());
                // O guardião abre o agente instalado, que usa a pasta de dados gerenciada.
                Esperar(() => File.Exists(Path.Combine(dados, "porta_remoto.txt")));
                // Os sensores e o WMI da amostra vêm das bibliotecas embutidas no executável instalado.
                string url = "http://127.0.0.1:" + File.ReadAllText(Path.Combine(dados, "porta_remoto.txt")) + "/api/sensores";
                Esperar(() => { string j = new WebClient { Headers = { ["X-MonitorPC"] = "1" } }.DownloadString(url); return j.Contains("\"CPU Package\"") && j.Contains("\"PC-SALA\""); });
                string[] p = File.ReadAllLines(pids);
                int guardiao = int.Parse(p[0]), agente = int.Parse(p[1]);

                Process.GetProcessById(agente).Kill();
                Esperar(() => File.ReadAllLines(pids)[1] != agente.ToString());
                agente = int.Parse(File.ReadAllLines(pids)[1]);
                Assert.True(Vivo(agente));

                // Instalar de novo por cima troca o guardião e continua funcionando.
                Rodar(inst, dados, "--instalar --silencioso");
                Esperar(() => !Vivo(guardiao));
                Esperar(() => File.Exists(pids) && File.ReadAllLines(pids).Length == 2 && Vivo(int.Parse(File.ReadAllLines(pids)[1])));
                p = File.ReadAllLines(pids);

                Rodar(inst, dados, "--desinstalar --silencioso");
                Esperar(() => !Vivo(int.Parse(p[0])) && !Vivo(int.Parse(p[1])));
                Assert.False(Directory.Exists(inst));
                Assert.Null(ValorRun());
                Assert.True(Directory.Exists(dados));
            }
            finally
            {
                if (File.Exists(pids)) foreach (string l in File.ReadAllLines(pids)) try { Process.GetProcessById(int.Parse(l)).Kill(); } catch { }
            }
        }

        [Fact]
        public void DesinstalarRecusadoOuSemNadaInstalado()
        {
            string inst = Apoio.NovaPasta();
            Environment.SetEnvironmentVariable("MONITORPC_INSTALACAO", inst);
            Program.Col = null; // não é o agente: desinstalar não encerra o processo
            try
            {
                File.WriteAllText(Gerenciado.ExeInstalado, "exe");
                using (var k = Registry.CurrentUser.CreateSubKey(Run)) k.SetValue(Program.Nome, "x");
                Apoio.Responder(DialogResult.No);
                Gerenciado.Desinstalar(false);
                Assert.True(File.Exists(Gerenciado.ExeInstalado));
                Assert.Equal("x", ValorRun());

                Gerenciado.Desinstalar(true);
                Assert.False(Directory.Exists(inst));
                Assert.Null(ValorRun());
                // Sem nada instalado, desinstalar não falha.
                Gerenciado.Desinstalar(true);
                Assert.Null(ValorRun());
            }
            finally { Environment.SetEnvironmentVariable("MONITORPC_INSTALACAO", null); }
        }
    }
}
