/*
 * Exercises the monitoring agent end to end. Sensor and WMI text is written to files named by the
 * MONITORPC_SENSORES and MONITORPC_WMI environment variables, a Coletor is built the way Coletar
 * does, and the resulting JSON is read back from the API or from Program.Col. One test runs the
 * built executable under mono as a separate process and talks to it over HTTP, while the others go
 * through Servidor.Local or Apoio.Get. Environment variables and Program.Col are process-wide, so
 * each test rewrites them before collecting, and Coletar must run before anything reads
 * Program.Col.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace MonitorPC.Tests
{
    public class SensoresTests
    {
        /// <summary>
        /// Sample sensores.txt and wmi.txt under Apoio.Raiz, used as a known baseline by the agent
        /// test and the sensor test.
        /// </summary>
        static readonly string Amostra = Path.Combine(Apoio.Raiz, "stubs", "amostra");

        /// <summary>
        /// Writes the text to sensores.txt in the folder from Apoio.NovaPasta and points
        /// MONITORPC_SENSORES at it, then returns the path; because the variable is process-wide,
        /// the latest call decides what every later update reads.
        /// </summary>
        static string Sensores(string texto)
        {
            string arq = Path.Combine(Apoio.NovaPasta(), "sensores.txt");
            File.WriteAllText(arq, texto);
            Environment.SetEnvironmentVariable("MONITORPC_SENSORES", arq);
            return arq;
        }

        // Monta o coletor como o Program faz e devolve o JSON de /api/sensores.
        static Coletor Coletar(string sensores, string wmi)
        {
            Apoio.Iniciar();
            Sensores(sensores);
            string w = Path.Combine(Apoio.NovaPasta(), "wmi.txt");
            File.WriteAllText(w, wmi);
            Environment.SetEnvironmentVariable("MONITORPC_WMI", w);
            // Both variables are set before the Coletor is created and driven, so every step from
            // Iniciar to Atualizar finds the inputs written just above.
            Coletor c = new Coletor();
            c.Iniciar();
            c.CarregarInfoWindows();
            c.AtualizarLentoWmi();
            c.AtualizarRapidoWmi();
            c.LerEventos();
            c.Atualizar();
            // Publishing the instance through Program.Col is what lets Apoio.Get and the
            // ResumoJson and EventosJson readers in other tests see this collection.
            Program.Col = c;
            return c;
        }

        [Fact]
        public void AgenteAbreOPainelNaPrimeiraPortaLivreEGravaAPorta()
        {
            // A fresh data folder, so the porta_remoto.txt and config.json checks start from
            // nothing.
            string dados = Apoio.NovaPasta();
            // 8899 ocupada: o painel vai para a seguinte.
            TcpListener ocupa = new TcpListener(IPAddress.Loopback, 8899);
            // If 8899 is already in use, Start throws and ocupa stays null; the test still runs,
            // and the finally block stops only a listener it actually started.
            try { ocupa.Start(); } catch (SocketException) { ocupa = null; }
            // Starts the Debug net48 build under mono with --agente; the variables below give the
            // child its own data folder and the sample inputs.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Apoio.Raiz, "src/bin/Debug/net48/MonitorPC.exe") + "\" --agente");
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["MONITORPC_DADOS"] = dados;
            psi.EnvironmentVariables["MONITORPC_SENSORES"] = Path.Combine(Amostra, "sensores.txt");
            psi.EnvironmentVariables["MONITORPC_WMI"] = Path.Combine(Amostra, "wmi.txt");
            Process p = Process.Start(psi);
            try
            {
                string arq = Path.Combine(dados, "porta_remoto.txt");
                // Waits up to 100 × 200 ms = 20 s for the port file; if it never appears,
                // ReadAllText throws and the test fails.
                for (int i = 0; i < 100 && !File.Exists(arq); i++) Thread.Sleep(200);
                int porta = int.Parse(File.ReadAllText(arq));
                Assert.InRange(porta, 8900, 8949);
                string json = null;
                // Every panel request carries X-MonitorPC: 1; the anonymous upload below shows
                // what happens without it.
                WebClient painel = new WebClient { Encoding = Encoding.UTF8, Headers = { ["X-MonitorPC"] = "1" } };
                // Polls up to 50 times, 200 ms apart (about 10 s), until the JSON reports
                // pronto:true; if that never happens, the last response is checked and the name
                // assertion fails.
                for (int i = 0; i < 50; i++)
                {
                    json = painel.DownloadString("http://127.0.0.1:" + porta + "/api/sensores");
                    if (json.Contains("\"pronto\":true")) break;
                    Thread.Sleep(200);
                }
                Assert.Equal("Intel Core i5-10400", (string)Apoio.Json(json)["cpu"]["nome"]);
                // Nenhuma outra origem lê as respostas, e sem o cabeçalho do painel a API não age.
                Assert.Null(painel.ResponseHeaders["Access-Control-Allow-Origin"]);
                // A plain WebClient without the header posts to /api/config, and the server must
                // answer 403 without creating config.json.
                var recusa = Assert.Throws<WebException>(() => new WebClient().UploadString("http://127.0.0.1:" + porta + "/api/config", "{}"));
                Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)recusa.Response).StatusCode);
                Assert.False(File.Exists(Path.Combine(dados, "config.json")));
                Assert.False(p.HasExited);
            }
            finally
            {
                // Kill sits in a try because the agent may already have exited; stopping the
                // listener frees 8899 for later runs.
                try { p.Kill(); } catch { }
                if (ocupa != null) ocupa.Stop();
            }
        }

        [Fact]
        public void SensoresVemDaEntradaEMudamComEla()
        {
            // Loads both sample inputs and requests the disks tab with aba=discos.
            Coletar(File.ReadAllText(Path.Combine(Amostra, "sensores.txt")), File.ReadAllText(Path.Combine(Amostra, "wmi.txt")));
            var d = Apoio.Json(Apoio.Get("/api/sensores", "aba=discos"));
            Assert.Equal(52, d["cpu"]["temperatura"]["valor"]);
            Assert.Equal("NVIDIA GeForce GTX 1660", d["gpus"][0]["nome"]);
            Assert.Equal(39.2m, d["ram"]["usoPct"]);
            Assert.Equal(3.04m, d["placaMae"]["bateriaCmos"]["valor"]);
            Assert.Equal("PC-SALA", d["maquina"]["nome"]);
            Assert.Equal("Desktop", d["maquina"]["tipo"]);
            // O disco do LHM casa com o do WMI e com o volume C: pelas ligações de partição.
            Assert.Equal("SSD NVMe", d["discos"][0]["tipo"]);
            Assert.Equal("C:", d["discos"][0]["volumes"][0]["letra"]);
            Assert.Equal("D:", d["discos"][1]["volumes"][0]["letra"]);
            Assert.Equal("atencao", d["resumo"]["status"]);
            Assert.Equal(false, d["modoGamerAtivo"]);

            // Changes only the CPU Package line from 52 to 61 and repoints MONITORPC_SENSORES; a
            // single Atualizar on the existing Coletor must pick up the change without rebuilding
            // it.
            Sensores(File.ReadAllText(Path.Combine(Amostra, "sensores.txt")).Replace("CPU Package | 52", "CPU Package | 61"));
            Program.Col.Atualizar();
            Assert.Equal(61, Apoio.Json(Apoio.Get("/api/sensores"))["cpu"]["temperatura"]["valor"]);
        }

        [Fact]
        public void ConfigEHistoricoGuardamOQueFoiPostado()
        {
            Apoio.Iniciar();
            string tipo; byte[] saida; int status;
            // Calls the server directly with method, path, query and body, and gets status,
            // content type and bytes back through the out parameters.
            Servidor.Local("POST", "/api/config", "", Encoding.UTF8.GetBytes("{\"tema\":\"escuro\"}"), out status, out tipo, out saida);
            Assert.Equal(200, status);
            Assert.Equal("{\"tema\":\"escuro\"}", Apoio.Get("/api/config"));
            // Salvo com BOM (Bloco de Notas): volta sem ele.
            File.WriteAllText(Program.CaminhoDados("historico.json"), "[1,2]", new UTF8Encoding(true));
            Assert.Equal("[1,2]", Apoio.Get("/api/historico"));
            // favicon.ico answers 204, and an unknown path answers 404.
            Apoio.Get("/favicon.ico", "", out status);
            Assert.Equal(204, status);
            Apoio.Get("/nada", "", out status);
            Assert.Equal(404, status);
        }

        /// <summary>
        /// Minimal WMI input with one Win32_SystemEnclosure section and ChassisTypes=3, used as the
        /// desktop baseline; the notebook test uses 10 instead.
        /// </summary>
        const string WmiDesktop = "[root\\cimv2 Win32_SystemEnclosure]\nChassisTypes=3\n";

        /// <summary>
        /// Collects with the given inputs and returns the "itens" array from
        /// Program.Col.ResumoJson.
        /// </summary>
        static dynamic Itens(string sensores, string wmi = WmiDesktop)
        {
            Coletar(sensores, wmi);
            return Apoio.Json(Program.Col.ResumoJson)["itens"];
        }

        static dynamic Item(dynamic itens, string area, string inicio)
        {
            // Returns the first item with a matching area whose title starts with the prefix, or
            // null, which the tests use to assert that an item is absent.
            foreach (var i in itens) if (i["area"] == area && ((string)i["titulo"]).StartsWith(inicio)) return i;
            return null;
        }

        [Theory]
        [InlineData(5, 70, "critico")]   // parado, 70 °C já é crítico no desktop
        [InlineData(5, 60, "atencao")]
        [InlineData(40, 80, "atencao")]  // uso leve: atenção a partir de 74 °C
        [InlineData(80, 90, "atencao")]  // uso pesado: crítico só a partir de 93 °C
        [InlineData(80, 70, "ok")]
        public void TemperaturaDaCpuDependeDaCarga(int carga, int temp, string nivel)
        {
            // Minimal sensor text: a "[Cpu] name | path" header followed by "type | name | value"
            // lines.
            var itens = Itens("[Cpu] CPU | /cpu/0\nTemperature | CPU Package | " + temp + "\nLoad | CPU Total | " + carga + "\n");
            // An ok reading is looked up by a title starting with "Temperatura", and an alert by
            // one starting with "Processador"; for example, load 5 with 70 °C must give critico.
            Assert.Equal(nivel, Item(itens, "cpu", nivel == "ok" ? "Temperatura" : "Processador")["nivel"]);
        }

        [Fact]
        public void NotebookTemLimiteMaisAltoParado()
        {
            // The reading of 60 °C at 5% load, which gives atencao on a desktop in the theory
            // above, must give ok with ChassisTypes=10.
            var itens = Itens("[Cpu] CPU | /cpu/0\nTemperature | CPU Package | 60\nLoad | CPU Total | 5\n", "[root\\cimv2 Win32_SystemEnclosure]\nChassisTypes=10\n");
            Assert.Equal("ok", Item(itens, "cpu", "Temperatura")["nivel"]);
        }

        [Fact]
        public void EstadoDosDiscos()
        {
            // Three drives with indexes 0–2, with failure prediction raised for IDE\Disk_0, which
            // the assertions tie to Disco A.
            string wmi = WmiDesktop +
                "[root\\cimv2 Win32_DiskDrive]\nIndex=0\nModel=Disco A\n" +
                "[root\\cimv2 Win32_DiskDrive]\nIndex=1\nModel=Disco B\n" +
                "[root\\cimv2 Win32_DiskDrive]\nIndex=2\nModel=Disco C\n" +
                "[root\\wmi MSStorageDriver_FailurePredictStatus]\nInstanceName=IDE\\Disk_0\nPredictFailure=True\n";
            // Disco B reports 60 Percentage Used and Disco C reports 95 Used Space, so each disk
            // triggers a different kind of item.
            string lhm = "[Storage] Disco A | /hdd/0\nTemperature | Temperature | 40\n" +
                "[Storage] Disco B | /ssd/1\nLevel | Percentage Used | 60\n" +
                "[Storage] Disco C | /ssd/2\nLoad | Used Space | 95\nTemperature | Temperature | 35\n";
            var itens = Itens(lhm, wmi);
            Assert.Equal("critico", Item(itens, "disco", "Disco com risco de falha: Disco A")["nivel"]);
            Assert.NotNull(Item(itens, "disco", "Disco pedindo atenção: Disco B"));
            Assert.NotNull(Item(itens, "disco", "Disco quase cheio: Disco C"));
            Assert.Equal(2, Program.Col.RPiorDisco);
        }

        [Theory]
        [InlineData(3.1, "ok", "Bateria da placa-mãe boa")]
        [InlineData(2.8, "atencao", "Bateria da placa-mãe começando")]
        [InlineData(1.3, "critico", "Bateria da placa-mãe fraca (2,60 V)")] // leitura pela metade (divisor 2:1)
        [InlineData(5.0, null, null)]                                        // fora da faixa: ignorada
        public void TensaoDaBateriaCmos(double volts, string nivel, string titulo)
        {
            // Invariant culture keeps a point as the decimal separator on any machine; the titles
            // use a comma, and a 1.3 reading is reported as "2,60 V".
            var itens = Itens("[Motherboard] Placa | /mb\nVoltage | VBAT | " + volts.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
            var item = Item(itens, "mb", "Bateria da placa-mãe");
            // A null level marks an out-of-range voltage, which must produce no battery item at
            // all.
            if (nivel == null) { Assert.Null(item); return; }
            Assert.Equal(nivel, item["nivel"]);
            Assert.StartsWith(titulo, (string)item["titulo"]);
        }

        static void Evento(string fonte, EventLogEntryType tipo, int id)
        {
            // The source is registered under the System log the first time it is used, and later
            // calls just write to it.
            if (!EventLog.SourceExists(fonte)) EventLog.CreateEventSource(fonte, "System");
            EventLog.WriteEntry(fonte, "teste", tipo, id);
        }

        [Fact]
        public void EventosDoWindowsSaoClassificadosNoResumo()
        {
            Apoio.Iniciar();
            // One entry per category is written before collecting, so the LerEventos call inside
            // Coletar can count them.
            Evento("disk", EventLogEntryType.Error, 7);
            Evento("Microsoft-Windows-Kernel-Power", EventLogEntryType.Error, 41);
            Evento("DistributedCOM", EventLogEntryType.Error, 10016);   // ruído: não conta
            Evento("Ntfs", EventLogEntryType.Warning, 140);             // aviso de NTFS não é erro de disco
            Evento("Qualquer", EventLogEntryType.Warning, 1);           // aviso de fonte sem interesse: ignorado
            // Empty sensor text, because only the items derived from events matter here.
            var itens = Itens("");
            var ev = Apoio.Json(Program.Col.EventosJson);
            // The checks use >= 1 because the System log may already hold other entries from these
            // sources.
            Assert.True(ev["errosDisco"] >= 1);
            Assert.True(ev["desligamentosInesperados"] >= 1);
            Assert.True(ev["outrosErros"] >= 1);
            // The total counts only disk errors plus unexpected shutdowns, and outrosErros is left
            // out of it.
            Assert.Equal(ev["errosDisco"] + ev["desligamentosInesperados"], ev["total"]);
            // The title begins with the disk error count, for example "1 erro(s) de disco".
            Assert.Equal("critico", Item(itens, "eventos", ev["errosDisco"] + " erro(s) de disco")["nivel"]);
        }
    }
}
