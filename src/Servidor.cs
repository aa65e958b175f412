/*
 * Runs a small HTTP/1.1 server on the loopback address that serves the embedded dashboard page and
 * a JSON API. Iniciar binds the first free port in a range and starts a background accept loop.
 * Each accepted connection is handled on a thread-pool thread by Atender, which reads the header
 * and body and refuses API calls that lack the panel header or carry a foreign Host, then passes
 * the request to Responder. Responder routes by path: to Tarefa for tools, to Estresse for stress
 * tests, or to the data files, and it always answers through Enviar. Local runs the same routing
 * against a memory stream and parses the raw response back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MonitorPC
{
    internal static class Servidor
    {
        /// <summary>
        /// Assigned once by Iniciar. Laco accepts from it, and Atender reads its port for the Host
        /// check, so the accept thread may only start after the assignment.
        /// </summary>
        private static TcpListener _listener;
        /// <summary>
        /// Keyed by manifest resource name and guarded by locking on itself. Empty arrays are
        /// cached too, so a missing resource is looked up only once.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _cache =
            new Dictionary<string, byte[]>();
        /// <summary>
        /// Filled on the first call to Html and returned as-is after that.
        /// </summary>
        private static byte[] _html;

        /// <summary>
        /// Tries ports in ascending order, from portaInicial to portaFinal inclusive, and returns
        /// the first one that binds. Returns 0 when none binds, or when portaInicial is greater
        /// than portaFinal and the loop never runs. Example: with the range 8080..8082 and 8080
        /// busy, Start throws for 8080, the catch moves on, and 8081 is returned.
        /// </summary>
        public static int Iniciar(int portaInicial, int portaFinal)
        {
            for (int candidata = portaInicial; candidata <= portaFinal; candidata++)
            {
                try
                {
                    // Bound to IPAddress.Loopback, so only processes on the same machine can
                    // connect.
                    TcpListener escutar = new TcpListener(IPAddress.Loopback, candidata);
                    escutar.Start();
                    _listener = escutar;

                    // The accept thread is started only after _listener has been assigned; Laco
                    // reads the field directly.
                    Thread laco = new Thread(Laco);
                    // A background thread does not keep the process alive when the main program
                    // exits.
                    laco.IsBackground = true;
                    laco.Start();

                    return candidata;
                }
                catch
                {
                    // porta ocupada -> tenta a proxima
                }
            }
            return 0;
        }

        /// <summary>
        /// Loops forever. Handing each client to the thread pool lets a slow request run without
        /// holding up the next accept.
        /// </summary>
        private static void Laco()
        {
            while (true)
            {
                try
                {
                    TcpClient cliente = _listener.AcceptTcpClient();
                    // cliente is declared inside the loop, so each delegate captures its own
                    // connection rather than a shared variable.
                    ThreadPool.QueueUserWorkItem(delegate { Atender(cliente); });
                }
                catch
                {
                    // A failing accept is retried after 50 ms instead of spinning the CPU.
                    Thread.Sleep(50);
                }
            }
        }

        // -------------------------------------------------------------
        //  Atende UMA requisicao HTTP. Conexao fechada a cada resposta.
        // -------------------------------------------------------------
        private static void Atender(TcpClient cliente)
        {
            // Every failure ends the request silently, including timeouts, malformed input and the
            // client disconnecting. The using blocks still dispose the stream and socket.
            try
            {
                // One request per connection; this matches the "Connection: close" header that
                // Enviar writes.
                using (cliente)
                using (NetworkStream ns = cliente.GetStream())
                {
                    // A Read that waits longer than 8 seconds throws, which lands in the outer
                    // catch.
                    cliente.ReceiveTimeout = 8000;
                    cliente.SendTimeout = 15000;

                    // Le o cabecalho (ate CRLFCRLF)
                    int limite = 1048576;
                    // Header bytes accumulate here in 4096-byte reads. After each read the whole
                    // buffer is searched again for the blank line. More than limite (1 MiB)
                    // accumulated drops the connection without a reply.
                    MemoryStream ms = new MemoryStream();
                    byte[] buf = new byte[4096];
                    int fimCabec = -1;
                    while (fimCabec < 0)
                    {
                        int lidos = ns.Read(buf, 0, buf.Length);
                        // Zero bytes means the peer closed before the header was complete.
                        if (lidos <= 0)
                        {
                            return;
                        }
                        ms.Write(buf, 0, lidos);
                        // GetBuffer exposes the underlying array, which can be longer than the
                        // data, so the real length is passed explicitly.
                        fimCabec = AcharFimCabecalho(ms.GetBuffer(), (int)ms.Length);
                        // Checked after the search, so a read that pushes the total past the limit
                        // drops the request even if it also completed the header.
                        if (ms.Length > limite)
                        {
                            return;
                        }
                    }

                    byte[] todos = ms.GetBuffer();
                    // fimCabec is the index of the first CR of CRLFCRLF, so the blank line is
                    // excluded. For "GET / HTTP/1.1\r\nHost: x\r\n\r\n" it is 23.
                    string cabecalho = Encoding.UTF8.GetString(todos, 0, fimCabec);
                    string[] linhas = cabecalho.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    if (linhas.Length == 0)
                    {
                        return;
                    }
                    // The request line is split on spaces into method, path and version. Fewer
                    // than two parts drops the connection without a reply.
                    string[] req = linhas[0].Split(' ');
                    if (req.Length < 2)
                    {
                        return;
                    }

                    string metodo = req[0].ToUpperInvariant();
                    string caminho = req[1];
                    string consulta = "";
                    // Only the first '?' splits: "/api/stress?acao=parar" gives caminho
                    // "/api/stress" and consulta "acao=parar". The path is not percent-decoded, so
                    // routes compare raw text.
                    int qm = caminho.IndexOf('?');
                    if (qm >= 0)
                    {
                        consulta = caminho.Substring(qm + 1);
                        caminho = caminho.Substring(0, qm);
                    }

                    // Content-Length, Host e o cabecalho que so o painel manda
                    int tamanho = 0;
                    string host = "";
                    bool doPainel = false;
                    foreach (string l in linhas)
                    {
                        // 15 is the length of "Content-Length:". When parsing fails, TryParse sets
                        // tamanho to 0 and no body is read.
                        if (l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        {
                            int.TryParse(l.Substring(15).Trim(), out tamanho);
                        }
                        else if (l.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                        {
                            // 5 is the length of "Host:". The value keeps its port, which the
                            // check below requires.
                            host = l.Substring(5).Trim();
                        }
                        else if (l.StartsWith("X-MonitorPC:", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only the presence of this header counts; its value is ignored.
                            doPainel = true;
                        }
                    }

                    // A API so atende o proprio painel: outra pagina aberta no navegador nao pode
                    // mandar X-MonitorPC (nao damos permissao de CORS), e um nome de outro site
                    // apontado para 127.0.0.1 chega com outro Host.
                    int porta = ((IPEndPoint)_listener.LocalEndpoint).Port;
                    if (caminho.StartsWith("/api/") && (!doPainel ||
                        (host != "127.0.0.1:" + porta && host != "localhost:" + porta)))
                    {
                        // Enviar has no reason phrase for 403, so the status line reads "403
                        // Error".
                        Enviar(ns, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Proibido"));
                        return;
                    }

                    // corpo que ja veio junto com o cabecalho
                    byte[] corpo = new byte[tamanho];
                    // Bytes that arrived after the 4-byte terminator belong to the body. Example:
                    // 150 bytes buffered with fimCabec 100 gives 46. The count is clamped to
                    // Content-Length, so anything extra is ignored.
                    int jaTenho = (int)ms.Length - (fimCabec + 4);
                    if (jaTenho > tamanho)
                    {
                        jaTenho = tamanho;
                    }
                    if (jaTenho > 0)
                    {
                        Array.Copy(todos, fimCabec + 4, corpo, 0, jaTenho);
                    }
                    // Reads the rest of the body. If the peer closes early, the loop stops and the
                    // unread tail of corpo stays zero-filled but is still passed on.
                    while (jaTenho < tamanho)
                    {
                        int lidos = ns.Read(corpo, jaTenho, tamanho - jaTenho);
                        if (lidos <= 0)
                        {
                            break;
                        }
                        jaTenho += lidos;
                    }

                    // metodo reaches Responder, but only the config and history route looks at it.
                    Responder(ns, metodo, caminho, consulta, corpo);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the index of the first CR LF CR LF (bytes 13, 10, 13, 10) within the first len
        /// bytes, or -1 when it is absent.
        /// </summary>
        private static int AcharFimCabecalho(byte[] b, int len)
        {
            for (int i = 0; i + 3 < len; i++)
            {
                if (b[i] == 13 && b[i + 1] == 10 && b[i + 2] == 13 && b[i + 3] == 10)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Splits the query on '&amp;' and returns the decoded value of the first pair whose name
        /// matches case-insensitively. It returns null when no pair matches, so callers supply
        /// defaults with ??. Pairs without '=' or with an empty name are skipped. '+' becomes a
        /// space before percent-decoding, so a literal plus must arrive as %2B. Example:
        /// "ids=a%2Cb&amp;vol=D:" with nome "ids" returns "a,b".
        /// </summary>
        private static string Param(string consulta, string nome)
        {
            foreach (string par in consulta.Split('&'))
            {
                int igual = par.IndexOf('=');
                if (igual > 0 &&
                    string.Equals(par.Substring(0, igual), nome, StringComparison.OrdinalIgnoreCase))
                {
                    return Uri.UnescapeDataString(par.Substring(igual + 1).Replace('+', ' '));
                }
            }
            return null;
        }

        // -------------------------------------------------------------
        //  Roteamento.
        // -------------------------------------------------------------
        private static void Responder(Stream ns, string metodo, string caminho, string consulta, byte[] corpo)
        {
            // ---- ferramentas (limpeza, sistema, energia) ----
            if (caminho == "/api/ferramentas")
            {
                // Missing parameters fall back to empty text, and vol falls back to "C:".
                string acao = Param(consulta, "acao") ?? "";
                string ids = Param(consulta, "ids") ?? "";
                string vol = Param(consulta, "vol") ?? "C:";
                string modo = Param(consulta, "modo") ?? "";
                string id = Param(consulta, "id") ?? "";

                // Stays null when a task was started; otherwise it holds the text explaining why
                // not.
                string aviso = null;

                // estado and cancelar are answered before the switch and never start a task, so
                // they work while another task is running.
                if (acao == "estado")
                {
                    Enviar(ns, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Tarefa.EstadoJson()));
                    return;
                }
                if (acao == "cancelar")
                {
                    Tarefa.Cancelar();
                    Enviar(ns, 200, "application/json", Encoding.UTF8.GetBytes("{\"ok\":true}"));
                    return;
                }

                // An empty ids gives an empty array instead of a one-element array holding "".
                string[] lista = ids.Length > 0 ? ids.Split(',') : new string[0];
                // Each case passes the action name, a display title and a delegate to
                // Tarefa.Iniciar. Iniciar returns a message instead of starting when a task is
                // already running. The delegates capture lista, id, vol and modo, and they run
                // later on Tarefa's thread.
                switch (acao)
                {
                    case "limpeza_varrer":
                        aviso = Tarefa.Iniciar(acao, "Procurando arquivos que podem ser apagados", delegate { Ferramentas.Varrer(); });
                        break;
                    case "limpeza_limpar":
                        aviso = Tarefa.Iniciar(acao, "Limpando arquivos", delegate { Ferramentas.Limpar(lista); });
                        break;
                    case "nav_varrer":
                        aviso = Tarefa.Iniciar(acao, "Analisando os navegadores", delegate { Navegadores.Varrer(); });
                        break;
                    case "nav_limpar":
                        {
                            // Only the exact value "1" turns on fechar.
                            bool fechar = Param(consulta, "fechar") == "1";
                            aviso = Tarefa.Iniciar(acao, "Limpando os navegadores", delegate { Navegadores.Limpar(lista, fechar); });
                        }
                        break;
                    case "gamer_analisar":
                        {
                            // perfil defaults to "leve". usa is a comma list passed separately
                            // from ids.
                            string perfilG = Param(consulta, "perfil") ?? "leve";
                            string usa = Param(consulta, "usa") ?? "";
                            string[] naoSuspender = usa.Length > 0 ? usa.Split(',') : new string[0];
                            aviso = Tarefa.Iniciar(acao, "Analisando o que dá para desligar", delegate { Gamer.Analisar(perfilG, naoSuspender, lista); });
                        }
                        break;
                    case "gamer_aplicar":
                        aviso = Tarefa.Iniciar(acao, "Aplicando o Modo Gamer", delegate { Gamer.Aplicar(lista); });
                        break;
                    case "gamer_reverter":
                        aviso = Tarefa.Iniciar(acao, "Revertendo o Modo Gamer", delegate { Gamer.Reverter(); });
                        break;
                    case "registro_varrer":
                        aviso = Tarefa.Iniciar(acao, "Procurando entradas órfãs no registro", delegate { Ferramentas.VarrerRegistro(); });
                        break;
                    case "registro_limpar":
                        aviso = Tarefa.Iniciar(acao, "Limpando o registro (com backup)", delegate { Ferramentas.LimparRegistro(lista); });
                        break;
                    case "inicio_listar":
                        aviso = Tarefa.Iniciar(acao, "Lendo os programas que abrem com o Windows", delegate { Ferramentas.ListarInicializacao(); });
                        break;
                    case "inicio_desativar":
                        aviso = Tarefa.Iniciar(acao, "Desativando da inicialização", delegate { Ferramentas.DesativarInicio(id); });
                        break;
                    case "inicio_restaurar":
                        aviso = Tarefa.Iniciar(acao, "Restaurando a inicialização", delegate { Ferramentas.RestaurarInicio(); });
                        break;
                    case "programas":
                        aviso = Tarefa.Iniciar(acao, "Listando os programas instalados", delegate { Ferramentas.ListarProgramas(); });
                        break;
                    case "programa_desinstalar":
                        aviso = Tarefa.Iniciar(acao, "Desinstalando o programa", delegate { Ferramentas.Desinstalar(id); });
                        break;
                    case "disco_otimizar":
                        aviso = Tarefa.Iniciar(acao, "Otimizando o disco " + vol, delegate { Ferramentas.Otimizar(vol); });
                        break;
                    case "chkdsk":
                        // Only modo "fix" passes true; any other value passes false.
                        aviso = Tarefa.Iniciar(acao, "Verificando o disco " + vol, delegate { Ferramentas.Chkdsk(vol, modo == "fix"); });
                        break;
                    case "sfc":
                        aviso = Tarefa.Iniciar(acao, "Verificando os arquivos do Windows", delegate { Ferramentas.Sfc(); });
                        break;
                    case "dism":
                        // modo "clean" chooses both the title and the flag passed to Dism.
                        aviso = Tarefa.Iniciar(acao, modo == "clean" ? "Liberando espaço do WinSxS" : "Reparando a imagem do Windows", delegate { Ferramentas.Dism(modo == "clean"); });
                        break;
                    case "rede":
                        aviso = Tarefa.Iniciar(acao, "Redefinindo a rede", delegate { Ferramentas.Rede(); });
                        break;
                    case "impressao":
                        aviso = Tarefa.Iniciar(acao, "Limpando a fila de impressão", delegate { Ferramentas.FilaImpressao(); });
                        break;
                    case "energia":
                        aviso = Tarefa.Iniciar(acao, "Planos de energia", delegate { Ferramentas.PlanosEnergia(id); });
                        break;
                    case "reiniciar":
                        aviso = Tarefa.Iniciar(acao, "Reiniciando o computador", delegate { Ferramentas.Reiniciar(); });
                        break;
                    case "driver_instalar":
                        aviso = Tarefa.Iniciar(acao, "Driver de leitura de sensores", delegate { Ferramentas.InstalarDriver(); });
                        break;
                    // An unknown action still gets status 200, with ok false and this text in
                    // erro.
                    default:
                        aviso = "Ação desconhecida.";
                        break;
                }

                // Always status 200; failure shows up as ok false with erro. The current task
                // snapshot is embedded raw because EstadoJson already returns JSON.
                Enviar(ns, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(
                    J.Obj(
                        J.PB("ok", aviso == null),
                        J.PS("erro", aviso),
                        J.P("estado", Tarefa.EstadoJson())
                    )));
                return;
            }

            // ---- teste de estresse ----
            if (caminho == "/api/stress")
            {
                // A missing or non-numeric seg or int makes TryParse set 0, which is then replaced
                // below with 180 seconds and 100 ms.
                string acao = Param(consulta, "acao");
                string tipo = Param(consulta, "tipo");
                int segundos = 0, interv = 100;
                int.TryParse(Param(consulta, "seg"), out segundos);
                int.TryParse(Param(consulta, "int"), out interv);

                string aviso = null;
                // Any acao other than iniciar or parar only returns the current stress state.
                if (acao == "iniciar")
                {
                    aviso = Estresse.Iniciar(tipo, segundos <= 0 ? 180 : segundos,
                                                   interv <= 0 ? 100 : interv);
                }
                else if (acao == "parar")
                {
                    // Stopping sets no aviso, so the reply always has ok true.
                    Estresse.Parar("Parado por você.");
                }

                Enviar(ns, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(
                    J.Obj(
                        J.PB("ok", aviso == null),
                        J.PS("erro", aviso),
                        J.P("estado", Estresse.Json())
                    )));
                return;
            }

            // ---- pagina ----
            if (caminho == "/" || caminho == "/index.html")
            {
                // Served to any caller, since only /api/ paths are checked in Atender.
                Enviar(ns, 200, "text/html; charset=utf-8", Html());
                return;
            }

            // ---- dados dos sensores (so le a memoria, nao varre o hardware) ----
            if (caminho == "/api/sensores")
            {
                // A null Program.Col means the collector is not ready, and the reply is
                // {"pronto":false}. Each poll stamps UltimoAcesso in UTC, and AbaCliente is only
                // overwritten when the request carries aba.
                if (Program.Col != null)
                {
                    Program.Col.UltimoAcesso = DateTime.UtcNow;   // marca que tem alguem olhando
                    string aba = Param(consulta, "aba");
                    if (aba != null)
                    {
                        Program.Col.AbaCliente = aba;
                    }
                }
                string json = Program.Col == null ? "{\"pronto\":false}" : Program.Col.Json;
                Enviar(ns, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
                return;
            }

            // ---- configuracao e historico ----
            if (caminho == "/api/config" || caminho == "/api/historico")
            {
                // Each path maps to its own file under Program.CaminhoDados. POST stores the body
                // bytes verbatim; any other method reads the file.
                string arq = caminho == "/api/config" ? "config.json" : "historico.json";

                if (metodo == "POST")
                {
                    try
                    {
                        File.WriteAllBytes(Program.CaminhoDados(arq), corpo);
                        Enviar(ns, 200, "application/json", Encoding.UTF8.GetBytes("{\"ok\":true}"));
                    }
                    catch (Exception ex)
                    {
                        // Write failures answer 500, with the exception message in erro.
                        Enviar(ns, 500, "application/json", Encoding.UTF8.GetBytes(J.Obj(J.PB("ok", false), J.PS("erro", ex.Message))));
                    }
                }
                else
                {
                    // "{}" is sent when the file is missing, unreadable, or contains only
                    // whitespace or a BOM.
                    byte[] conteudo = Encoding.UTF8.GetBytes("{}");
                    try
                    {
                        string caminhoArq = Program.CaminhoDados(arq);
                        if (File.Exists(caminhoArq))
                        {
                            // Arquivos salvos no Bloco de Notas costumam vir com BOM
                            // e o JSON.parse do navegador nao tolera. Limpa aqui.
                            string texto = File.ReadAllText(caminhoArq, Encoding.UTF8)
                                               .TrimStart('\uFEFF').Trim();
                            if (texto.Length > 0)
                            {
                                conteudo = Encoding.UTF8.GetBytes(texto);
                            }
                        }
                    }
                    catch
                    {
                    }
                    Enviar(ns, 200, "application/json; charset=utf-8", conteudo);
                }
                return;
            }

            // ---- acesso remoto: estado ----
            if (caminho == "/api/remoto")
            {
                // Cfg is read once, so every configuration field in the reply comes from the same
                // object.
                ConfigAgente cfg = Agente.Cfg;
                Enviar(ns, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(
                    J.Obj(
                        J.PB("ok", true),
                        J.PS("estado", Agente.Estado),
                        J.PS("erro", Agente.UltimoErro),
                        J.PS("servidor", cfg.Servidor),
                        J.PS("nome", cfg.Nome),
                        J.PS("grupo", cfg.Grupo),
                        J.PS("id", cfg.Id),
                        J.PB("ativo", cfg.Ativo),
                        J.PB("permitirNaoSupervisionado", cfg.PermitirNaoSupervisionado),
                        J.PB("sessaoAtiva", Remoto.Ativo),
                        J.PS("sessaoModo", Remoto.Modo),
                        J.PS("tecnico", Remoto.Tecnico))));
                return;
            }

            // Served without the API header check. Recurso returns empty bytes when the resource
            // is absent, so that case still answers 200 with an empty body.
            if (caminho == "/html2canvas.js")
            {
                Enviar(ns, 200, "application/javascript; charset=utf-8", Recurso("web.html2canvas.js"));
                return;
            }

            if (caminho == "/favicon.ico")
            {
                // Answered with 204 and no body.
                Enviar(ns, 204, "image/x-icon", new byte[0]);
                return;
            }

            Enviar(ns, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Nao encontrado"));
        }

        // -------------------------------------------------------------
        //  Atende uma requisicao sem rede (para testes).
        // -------------------------------------------------------------
        public static void Local(string metodo, string caminho, string consulta, byte[] corpo,
                                 out int status, out string tipo, out byte[] saida)
        {
            // These values are returned unchanged when Responder writes nothing parseable.
            status = 500;
            tipo = "application/octet-stream";
            saida = new byte[0];

            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    // Calls Responder directly, so the header and Host check in Atender never
                    // applies here. Null arguments become GET, "/", an empty query and an empty
                    // body.
                    Responder(ms, metodo ?? "GET", caminho ?? "/", consulta ?? "", corpo ?? new byte[0]);
                }
                catch
                {
                }
                // ToArray copies only the bytes written, unlike GetBuffer.
                byte[] bruto = ms.ToArray();

                // separa cabecalho do corpo
                int fim = -1;
                // Uses the same CR LF CR LF search as AcharFimCabecalho, over the complete
                // response.
                for (int i = 0; i + 3 < bruto.Length; i++)
                {
                    if (bruto[i] == 13 && bruto[i + 1] == 10 && bruto[i + 2] == 13 && bruto[i + 3] == 10)
                    {
                        fim = i;
                        break;
                    }
                }
                if (fim < 0)
                {
                    return;
                }
                string cab = Encoding.ASCII.GetString(bruto, 0, fim);
                foreach (string linha in cab.Split(new string[] { "\r\n" }, StringSplitOptions.None))
                {
                    // "HTTP/1.1 200 OK" holds the code at characters 9 to 11, giving "200". The
                    // length check guarantees that substring exists.
                    if (linha.StartsWith("HTTP/1.1 ", StringComparison.OrdinalIgnoreCase) && linha.Length >= 12)
                    {
                        int estado;
                        if (int.TryParse(linha.Substring(9, 3), out estado))
                        {
                            status = estado;
                        }
                    }
                    else if (linha.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                    {
                        // 13 is the length of "Content-Type:".
                        tipo = linha.Substring(13).Trim();
                    }
                }
                // The body is everything after the 4-byte blank line; it can be empty, as with a
                // 204.
                saida = new byte[bruto.Length - fim - 4];
                Array.Copy(bruto, fim + 4, saida, 0, saida.Length);
            }
        }

        // -------------------------------------------------------------
        //  Recursos embutidos no .exe (web/index.html, web/*.js...).
        // -------------------------------------------------------------
        private static byte[] Recurso(string nome)
        {
            // The lookup, the read and the store all happen under the lock, so concurrent first
            // requests read a resource only once.
            lock (_cache)
            {
                byte[] ja;
                if (_cache.TryGetValue(nome, out ja))
                {
                    return ja;
                }
                // Stays empty when the resource is absent or reading throws, and that empty result
                // is cached as well.
                byte[] conteudo = new byte[0];
                try
                {
                    using (Stream fluxo = System.Reflection.Assembly.GetExecutingAssembly()
                              .GetManifestResourceStream(nome))
                    {
                        if (fluxo != null)
                        {
                            // Sized from the stream's Length. Reads loop until the array is full
                            // or Read returns 0; a short stream leaves the tail zeroed.
                            byte[] dados = new byte[fluxo.Length];
                            int pos = 0;
                            while (pos < dados.Length)
                            {
                                int lido = fluxo.Read(dados, pos, dados.Length - pos);
                                if (lido <= 0)
                                {
                                    break;
                                }
                                pos += lido;
                            }
                            conteudo = dados;
                        }
                    }
                }
                catch
                {
                }
                _cache[nome] = conteudo;
                return conteudo;
            }
        }

        /// <summary>
        /// Falls back to a short built-in HTML message when the embedded page is empty.
        /// </summary>
        private static byte[] Html()
        {
            if (_html != null)
            {
                return _html;
            }
            byte[] html = Recurso("web.index.html");
            _html = html != null && html.Length > 0 ? html : Encoding.UTF8.GetBytes(
                "<h1>MonitorPC</h1><p>Pagina do painel nao encontrada dentro do executavel.</p>");
            return _html;
        }

        private static void Enviar(Stream ns, int status, string tipo, byte[] corpo)
        {
            // Only 200, 204 and 404 get their own reason phrase; every other code, such as 403 or
            // 500, reads "Error".
            string estado = status == 200 ? "OK" :
                            status == 204 ? "No Content" :
                            status == 404 ? "Not Found" : "Error";
            StringBuilder cab = new StringBuilder();
            cab.Append("HTTP/1.1 ").Append(status).Append(' ').Append(estado).Append("\r\n");
            cab.Append("Content-Type: ").Append(tipo).Append("\r\n");
            // InvariantCulture keeps the length as plain ASCII digits.
            cab.Append("Content-Length: ").Append(corpo.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            // no-store makes the browser fetch the page and every API reply anew.
            cab.Append("Cache-Control: no-store\r\n");
            // The empty line after Connection ends the header. Closing after each response is why
            // Atender handles just one request per connection.
            cab.Append("Connection: close\r\n\r\n");

            // The header is encoded as ASCII, so the content type must be ASCII text.
            byte[] parte = Encoding.ASCII.GetBytes(cab.ToString());
            ns.Write(parte, 0, parte.Length);
            if (corpo.Length > 0)
            {
                ns.Write(corpo, 0, corpo.Length);
            }
            // Flush pushes the reply out before Atender disposes the stream.
            ns.Flush();
        }
    }
}
