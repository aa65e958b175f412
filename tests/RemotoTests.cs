using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MonitorPC.Tests
{
    // Um servidor de suporte mínimo: devolve os pedidos da fila no próximo relatório e guarda o resto.
    sealed class ServidorFalso : IDisposable
    {
        readonly HttpListener _http = new HttpListener();
        public readonly int Porta;
        public string Chave = "k1";
        public readonly Queue<string> Comandos = new Queue<string>();
        public readonly Dictionary<string, byte[]> Arquivos = new Dictionary<string, byte[]>();
        public readonly List<string> Resultados = new List<string>();
        public string UltimoRelatorio, UltimaChave;
        public byte[] Subido;

        public ServidorFalso()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Porta = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            _http.Prefixes.Add("http://127.0.0.1:" + Porta + "/");
            _http.Start();
            new Thread(delegate() { try { while (true) Atender(_http.GetContext()); } catch { } }) { IsBackground = true }.Start();
        }

        void Atender(HttpListenerContext c)
        {
            byte[] corpo; using (var ms = new MemoryStream()) { c.Request.InputStream.CopyTo(ms); corpo = ms.ToArray(); }
            string token = c.Request.QueryString["token"], resp = "{\"ok\":true}";
            int status = 200;
            UltimaChave = c.Request.Headers["X-Chave"];
            byte[] saida = null;
            if (UltimaChave != Chave) { status = 401; resp = "chave inválida"; }
            else if (c.Request.Url.AbsolutePath == "/api/agente/relatorio")
            {
                UltimoRelatorio = Encoding.UTF8.GetString(corpo);
                resp = "{\"ok\":true,\"comandos\":[" + string.Join(",", Comandos) + "]}";
                Comandos.Clear();
            }
            else if (c.Request.Url.AbsolutePath == "/api/agente/resultado") lock (Resultados) Resultados.Add(Encoding.UTF8.GetString(corpo));
            else if (c.Request.Url.AbsolutePath == "/api/agente/arquivo/subir") Subido = corpo;
            else if (c.Request.Url.AbsolutePath == "/api/agente/arquivo")
            {
                if (!Arquivos.TryGetValue(token, out saida)) { status = 404; resp = "token desconhecido"; }
            }
            saida = saida ?? Encoding.UTF8.GetBytes(resp);
            c.Response.StatusCode = status;
            c.Response.OutputStream.Write(saida, 0, saida.Length);
            c.Response.Close();
        }

        public void Dispose() { _http.Stop(); }
    }

    public class RemotoTests
    {
        static void Config(string texto) { File.WriteAllText(ConfigAgente.Arquivo, texto); }

        static string Cfg(int porta, bool permitir)
        {
            return "servidor=http://127.0.0.1:" + porta + "\nchave=k1\ntoken=t1\nnome=PC da Maria\nid=pc1\nativo=1\npermitirNaoSupervisionado=" + (permitir ? "1" : "0") + "\n";
        }

        // Lê a configuração como o Iniciar e faz um ciclo de relatório; devolve os resultados.
        static List<dynamic> Ciclo(ServidorFalso s, params string[] comandos)
        {
            Agente.Cfg = ConfigAgente.Ler();
            s.Resultados.Clear();
            foreach (string c in comandos) s.Comandos.Enqueue(c);
            Agente.Ciclo();
            return s.Resultados.Select(r => Apoio.Json(r)).ToList();
        }

        static dynamic Estado() { return Apoio.Json(Apoio.Get("/api/remoto")); }

        [Fact]
        public void SemConfiguracaoOuDesligadoOAgenteNaoLiga()
        {
            Apoio.Iniciar();
            File.Delete(ConfigAgente.Arquivo);
            Agente.Iniciar();
            Assert.Equal("desligado", Estado()["estado"]);
            Assert.StartsWith("Suporte remoto desligado", Agente.Descricao());
            Config(Cfg(1, true).Replace("ativo=1", "ativo=0"));
            Agente.Iniciar();
            Assert.Equal("desligado", Estado()["estado"]);
            Assert.Equal(false, Estado()["ativo"]);
            Assert.Equal("Suporte remoto desligado em " + ConfigAgente.Arquivo + ".", Agente.Descricao());
        }

        [Fact]
        public void AgenteRelataOPcEAtendeOTecnico()
        {
            Apoio.Iniciar();
            Program.IsAdmin = true;
            using (var s = new ServidorFalso())
            {
                Config(Cfg(s.Porta, true));
                s.Arquivos["a1"] = Encoding.UTF8.GetBytes("um"); s.Arquivos["a2"] = Encoding.UTF8.GetBytes("dois");
                var r = Ciclo(s, "{\"id\":\"1\",\"tipo\":\"sessao_iniciar\",\"modo\":\"controle\",\"tecnico\":\"Joao\"}",
                    "{\"id\":\"2\",\"tipo\":\"arquivo_enviar\",\"token\":\"a1\",\"nome\":\"nota.txt\"}",
                    "{\"id\":\"3\",\"tipo\":\"arquivo_enviar\",\"token\":\"a2\",\"nome\":\"..\\\\nota.txt\"}",
                    "{\"id\":\"4\",\"tipo\":\"elevar\"}");
                Assert.Equal("conectado", Estado()["estado"]);
                Assert.Equal("k1", s.UltimaChave);
                Assert.Equal("PC da Maria", Apoio.Json(s.UltimoRelatorio)["nome"]);
                Assert.True(r.All(x => x["ok"]));
                var e = Estado();
                Assert.True(e["sessaoAtiva"]);
                Assert.Equal("controle", e["sessaoModo"]);
                Assert.Equal("Joao", e["tecnico"]);
                string pasta = Path.Combine(Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR"), "MonitorPC-Recebidos");
                Assert.Equal("um", File.ReadAllText(Path.Combine(pasta, "nota.txt")));
                Assert.Equal("dois", File.ReadAllText(Path.Combine(pasta, "nota (2).txt")));
                Assert.Equal("nota (2).txt", r[2]["nome"]);

                Ciclo(s, "{\"id\":\"5\",\"tipo\":\"sessao_encerrar\"}");
                Assert.False(Estado()["sessaoAtiva"]);
                Assert.True(Apoio.Json(s.UltimoRelatorio)["sessao"]["ativa"]);
                Ciclo(s);
                Assert.False(Apoio.Json(s.UltimoRelatorio)["sessao"]["ativa"]);
            }
        }

        [Fact]
        public void ChaveErradaEServidorForaDoAr()
        {
            Apoio.Iniciar();
            using (var s = new ServidorFalso())
            {
                Config(Cfg(s.Porta, true).Replace("chave=k1", "chave=outra"));
                Ciclo(s);
                Assert.Equal("erro", Estado()["estado"]);
                Assert.Equal("HTTP 401: chave inválida", Estado()["erro"]);
                Config(Cfg(s.Porta, true));
                Ciclo(s);
                Assert.Equal("conectado", Estado()["estado"]);
            }
            // O mesmo servidor, agora fora do ar.
            Agente.Ciclo();
            Assert.Equal("erro", Estado()["estado"]);
            Assert.NotNull(Estado()["erro"]);
        }

        [Fact]
        public void SessaoRecusadaSemTokenEDownloadQueFalha()
        {
            Apoio.Iniciar();
            Remoto.Parar("fim");
            using (var s = new ServidorFalso())
            {
                Config(Cfg(s.Porta, false));
                Apoio.Responder(DialogResult.No);
                var r = Ciclo(s, "{\"id\":\"1\",\"tipo\":\"sessao_iniciar\",\"tecnico\":\"Joao\"}",
                    "{\"id\":\"2\",\"tipo\":\"arquivo_enviar\",\"nome\":\"x.txt\"}",
                    "{\"id\":\"3\",\"tipo\":\"arquivo_enviar\",\"token\":\"naoexiste\",\"nome\":\"x.txt\"}",
                    "{\"id\":\"4\",\"tipo\":\"arquivo_pedir\"}");
                Assert.True(r[0]["recusado"]);
                Assert.False(Estado()["sessaoAtiva"]);
                Assert.Equal("sem token", r[1]["erro"]);
                Assert.Equal("HTTP 404: token desconhecido", r[2]["erro"]);
                Assert.Equal("sem token", r[3]["erro"]);

                Apoio.Responder(DialogResult.Yes);
                Assert.True(Ciclo(s, "{\"id\":\"5\",\"tipo\":\"sessao_iniciar\",\"tecnico\":\"Joao\"}")[0]["ok"]);
                Assert.True(Estado()["sessaoAtiva"]);
                Remoto.Parar("fim");
            }
        }

        [Fact]
        public void TecnicoPedeUmArquivo()
        {
            Apoio.Iniciar();
            string pasta = Apoio.NovaPasta();
            File.WriteAllText(Path.Combine(pasta, "foto.jpg"), "jpg");
            Apoio.Arquivo(Path.Combine(pasta, "grande.bin"), (int)Transfer.Limite + 1);
            using (var s = new ServidorFalso())
            {
                Config(Cfg(s.Porta, true));
                const string pedido = "{\"id\":\"1\",\"tipo\":\"arquivo_pedir\",\"token\":\"p1\"}";
                Apoio.Responder(DialogResult.OK, Path.Combine(pasta, "foto.jpg"));
                Assert.Equal("foto.jpg", Ciclo(s, pedido)[0]["nome"]);
                Assert.Equal("jpg", Encoding.UTF8.GetString(s.Subido));

                Apoio.Responder(DialogResult.Cancel);
                Assert.True(Ciclo(s, pedido)[0]["cancelado"]);
                Apoio.Responder(DialogResult.OK, Path.Combine(pasta, "grande.bin"));
                Assert.Equal("Arquivo maior que 50 MB.", Ciclo(s, pedido)[0]["erro"]);
            }
        }
    }
}
