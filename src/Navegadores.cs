/*
 * Finds which browsers have a profile folder on this PC, turns each browser, profile and category
 * into a cleanup target with a list of file and folder paths, and then either measures those paths
 * (Varrer) or deletes them (Limpar). Both entry points rebuild the target list through Alvos, so a
 * target id from a scan matches the same target at cleanup as long as the folders haven't changed.
 * Fechar records each closed browser's executable in the shared _reabrir map, and Limpar reads
 * that map afterwards to relaunch those browsers and then clears it. Results and progress go out
 * through Tarefa, and the JSON is built with J.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;

namespace MonitorPC
{
    /// <summary>
    /// Navegadores instalados e a limpeza seletiva do que cada um salva no PC:
    /// cache (arquivos temporarios), cookies, historico de navegacao, dados de
    /// sites (storage/IndexedDB) e aba/sessao salva.
    ///
    /// Cada alvo pode ter VARIOS caminhos (no Firefox, por exemplo, o cache
    /// fica fora da pasta do perfil).
    /// </summary>
    internal static class Navegadores
    {
        /// <summary>
        /// One detected browser. Tipo picks the path layout used in Alvos, and Processo is the
        /// process name shown for it here.
        /// </summary>
        private sealed class Def
        {
            public string Id, Nome, Processo;
            // "chromium" | "firefox"
            public string Tipo;
            public string Base;      // pasta do perfil
            /// <summary>
            /// Set only for Firefox. Chromium entries leave it null, and Alvos reads it only when
            /// Tipo is "firefox".
            /// </summary>
            public string BaseCache; // onde fica o cache (no Firefox, separado)
        }

        /// <summary>
        /// A browser is listed only if its base folder exists, so the list can be empty. The order
        /// of the calls below becomes the order of the groups in Varrer.
        /// </summary>
        private static List<Def> Instalados()
        {
            string appData   = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string localApp  = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var defs = new List<Def>();

            // --- Chromium (perfis laterais: Default, Profile 1...) ---
            AddChromium(defs, "edge",    "Microsoft Edge",  "msedge",
                        Path.Combine(localApp, @"Microsoft\Edge\User Data"));
            AddChromium(defs, "chrome",  "Google Chrome",   "chrome",
                        Path.Combine(localApp, @"Google\Chrome\User Data"));
            AddChromium(defs, "brave",   "Brave",           "brave",
                        Path.Combine(localApp, @"BraveSoftware\Brave-Browser\User Data"));
            AddChromium(defs, "opera",   "Opera",           "opera",
                        Path.Combine(appData,  @"Opera Software\Opera Stable"));
            // Opera GX gets the same "opera" process name as Opera, so process lookups can't tell
            // the two apart.
            AddChromium(defs, "operagx", "Opera GX",        "opera",
                        Path.Combine(appData,  @"Opera Software\Opera GX Stable"));
            AddChromium(defs, "vivaldi", "Vivaldi",         "vivaldi",
                        Path.Combine(localApp, @"Vivaldi\User Data"));

            // --- Firefox ---
            string ff = Path.Combine(appData, @"Mozilla\Firefox\Profiles");
            // The cache path is set without checking that it exists. Missing paths are skipped
            // later, in Medir and Apagar.
            if (Directory.Exists(ff))
                defs.Add(new Def {
                    Id = "firefox", Nome = "Mozilla Firefox", Processo = "firefox",
                    Tipo = "firefox", Base = ff,
                    // no Firefox o cache NAO esta na pasta do perfil
                    BaseCache = Path.Combine(localApp, @"Mozilla\Firefox\Profiles")
                });

            return defs;
        }

        /// <summary>
        /// Registers a Chromium-family browser only when its "User Data"-style folder is present.
        /// </summary>
        private static void AddChromium(List<Def> defs, string id, string nome, string proc, string pasta)
        {
            if (!Directory.Exists(pasta)) return;
            defs.Add(new Def { Id = id, Nome = nome, Processo = proc, Tipo = "chromium", Base = pasta });
        }

        /// <summary>Perfis validos (pastas que de fato tem dados de navegador).</summary>
        private static List<string> Perfis(Def d)
        {
            var lista = new List<string>();
            // Any error while listing (for example, a folder that can't be read) returns whatever
            // profiles were gathered so far instead of throwing.
            try
            {
                if (d.Tipo == "firefox")
                {
                    // In Firefox, every subfolder of Profiles counts as a profile, with no check
                    // of its contents.
                    foreach (string p in Directory.GetDirectories(d.Base))
                        lista.Add(Path.GetFileName(p));
                }
                else
                {
                    // Chromium: "Default", "Profile 1"... e tambem a raiz
                    if (File.Exists(Path.Combine(d.Base, "Preferences")))
                        lista.Add(".");
                    foreach (string p in Directory.GetDirectories(d.Base))
                    {
                        string nome = Path.GetFileName(p);
                        // Only "Default" and "Profile N" folders are kept, so folders next to them
                        // in User Data that aren't profiles are ignored.
                        if (nome == "Default" || nome.StartsWith("Profile "))
                            lista.Add(nome);
                    }
                }
            }
            catch { }
            return lista;
        }

        /// <summary>
        /// Turns a profile name into a folder. "." stays the base itself, and any other name is
        /// appended, e.g. ("...\User Data", "Profile 1") -&gt; "...\User Data\Profile 1".
        /// </summary>
        private static string Junta(string bas, string perfil)
        {
            return perfil == "." ? bas : Path.Combine(bas, perfil);
        }

        /// <summary>
        /// Monta a lista de alvos de limpeza: cada navegador x perfil x categoria,
        /// com os caminhos de cada um (os tamanhos sao medidos depois, no Varrer).
        /// </summary>
        public static List<AlvoNav> Alvos()
        {
            // Builds the targets fresh on every call. Target ids have the form
            // "browser|profile|category", e.g. "chrome|Default|cookies" or "opera|.|cache".
            var lista = new List<AlvoNav>();

            foreach (Def d in Instalados())
            {
                foreach (string p in Perfis(d))
                {
                    string dir = Junta(d.Base, p);
                    // Firefox: cache fica fora
                    string cacheDir = d.Tipo == "firefox" ? Junta(d.BaseCache, p) : dir;

                    if (d.Tipo == "chromium")
                    {
                        Add(lista, d, p, "cache", "Cache (arquivos temporários de sites)",
                            "Imagens e scripts guardados para os sites abrirem mais rápido. Limpar é sempre seguro e costuma liberar bastante espaço.",
                            Path.Combine(dir, "Cache"), Path.Combine(dir, "Code Cache"),
                            Path.Combine(dir, "GPUCache"), Path.Combine(dir, "DawnCache"),
                            Path.Combine(dir, "DawnGraphiteCache"), Path.Combine(dir, "GrShaderCache"),
                            Path.Combine(dir, @"Service Worker\CacheStorage"),
                            Path.Combine(dir, @"Service Worker\ScriptCache"));

                        Add(lista, d, p, "cookies", "Cookies",
                            "Você será deslogado dos sites. Senhas salvas NÃO são apagadas — basta entrar de novo.",
                            Path.Combine(dir, @"Network\Cookies"), Path.Combine(dir, @"Network\Cookies-journal"),
                            Path.Combine(dir, "Cookies"));

                        Add(lista, d, p, "historico", "Histórico de navegação",
                            "Lista de sites visitados, downloads e sugestões da barra de endereços. Favoritos NÃO são apagados.",
                            Path.Combine(dir, "History"), Path.Combine(dir, "History-journal"),
                            Path.Combine(dir, "Visited Links"), Path.Combine(dir, "Top Sites"),
                            Path.Combine(dir, "Top Sites-journal"), Path.Combine(dir, "Archived History"));

                        Add(lista, d, p, "dados", "Dados de sites (Local Storage / IndexedDB)",
                            "O que os sites guardam no PC: preferências, rascunhos, dados de aplicativos web. Alguns sites podem pedir login ou configuração de novo.",
                            Path.Combine(dir, "Local Storage"), Path.Combine(dir, "IndexedDB"),
                            Path.Combine(dir, "databases"), Path.Combine(dir, "File System"));

                        Add(lista, d, p, "sessao", "Abas e sessão salva",
                            "As abas que ficariam abertas na próxima vez. Use quando o navegador abre travando por causa de aba com problema.",
                            Path.Combine(dir, "Sessions"), Path.Combine(dir, "Session Storage"));
                    }
                    else // firefox
                    {
                        // This mixes paths from the cache base and from the profile folder,
                        // because startupCache is checked in both places.
                        Add(lista, d, p, "cache", "Cache (arquivos temporários de sites)",
                            "Arquivos guardados para os sites abrirem mais rápido. Limpar é sempre seguro.",
                            Path.Combine(cacheDir, "cache2"), Path.Combine(cacheDir, "startupCache"),
                            Path.Combine(cacheDir, "thumbnails"), Path.Combine(cacheDir, "OfflineCache"),
                            Path.Combine(dir, "startupCache"));

                        Add(lista, d, p, "cookies", "Cookies",
                            "Você será deslogado dos sites. Senhas salvas NÃO são apagadas.",
                            Path.Combine(dir, "cookies.sqlite"), Path.Combine(dir, "cookies.sqlite-wal"),
                            Path.Combine(dir, "cookies.sqlite-shm"));

                        // No Firefox o historico fica no MESMO arquivo dos favoritos
                        // (places.sqlite), e mexer ali arriscaria perder os favoritos.
                        // Avisamos em vez de oferecer um botao que e facil de errar.
                        Add(lista, d, p, "dados", "Dados de sites (armazenamento local)",
                            "O que os sites guardam no PC. Alguns podem pedir login ou configuração de novo.",
                            Path.Combine(dir, @"storage\default"), Path.Combine(dir, "webappsstore.sqlite"),
                            Path.Combine(dir, "storage.sqlite"));

                        Add(lista, d, p, "sessao", "Abas e sessão salva",
                            "As abas que reabririam da próxima vez.",
                            Path.Combine(dir, "sessionstore-backups"), Path.Combine(dir, "sessionstore.jsonlz4"),
                            Path.Combine(dir, "recovery.jsonlz4"));

                        // Informational entry with no paths. Varrer reports it as unavailable and
                        // doesn't measure it, and Limpar skips it even if its id is requested.
                        // Perfil keeps the raw name here, which is fine because Firefox profiles
                        // are never ".".
                        AlvoNav a = new AlvoNav();
                        a.Id = d.Id + "|" + p + "|historico_nao";
                        a.Navegador = d.Nome; a.Perfil = p; a.Categoria = "historico_nao";
                        a.Rotulo = "Histórico de navegação (não disponível)";
                        a.Descricao = "No Firefox o histórico fica no mesmo arquivo dos favoritos (places.sqlite). Para não arriscar seus favoritos, o MonitorPC não mexe nele — limpe pelo próprio Firefox em Ctrl+Shift+Del.";
                        lista.Add(a);
                    }
                }
            }

            return lista;
        }

        /// <summary>
        /// Shared builder for a real target. Each path is only recorded here, and whether it exists
        /// is checked later, when it is measured or deleted.
        /// </summary>
        private static void Add(List<AlvoNav> lista, Def d, string perfil, string cat, string rotulo, string desc, params string[] caminhos)
        {
            AlvoNav a = new AlvoNav();
            a.Id = d.Id + "|" + perfil + "|" + cat;
            // The display profile name is "Padrão" for the root marker, but the Id keeps "." so
            // that ids passed back to Limpar still match.
            a.Navegador = d.Nome; a.Perfil = perfil == "." ? "Padrão" : perfil;
            a.Categoria = cat; a.Rotulo = rotulo; a.Descricao = desc;
            foreach (string c in caminhos) a.Caminhos.Add(c);
            lista.Add(a); // tamanho medido sob demanda, no Varrer
        }

        /// <summary>
        /// Counts running processes for a browser id and returns true if at least one is found. If
        /// the lookup throws, the count stays at 0 and the result is false.
        /// </summary>
        public static bool Aberto(string navegadorId, out int quantos)
        {
            quantos = 0;
            // Any id that doesn't match the names above, including unknown ones, falls through to
            // "firefox". Ids starting with "opera" cover both Opera and Opera GX.
            string proc = navegadorId == "edge" ? "msedge" : navegadorId == "chrome" ? "chrome"
                        : navegadorId == "brave" ? "brave" : navegadorId == "vivaldi" ? "vivaldi"
                        : navegadorId.StartsWith("opera") ? "opera" : "firefox";
            try { quantos = Process.GetProcessesByName(proc).Length; } catch { }
            return quantos > 0;
        }

        /// <summary>
        /// Fecha o navegador sem matar abruptamente (fecha as janelas primeiro).
        /// Antes guarda o caminho do executavel para poder REABRIR depois de limpar.
        /// </summary>
        public static void Fechar(string navegadorId)
        {
            // Works in two phases. It asks each process to close its main window, waits 2.5 s,
            // then kills whatever is still running under that name and waits another 1.2 s. It
            // does nothing when no process is found, and in that case no entry is recorded for
            // reopening.
            string proc = navegadorId == "edge" ? "msedge" : navegadorId == "chrome" ? "chrome"
                        : navegadorId == "brave" ? "brave" : navegadorId == "vivaldi" ? "vivaldi"
                        : navegadorId.StartsWith("opera") ? "opera" : "firefox";
            try
            {
                var procs = Process.GetProcessesByName(proc);
                if (procs.Length == 0) return;

                // caminho do .exe para reabrir depois (o GX fica no mesmo
                // processo "opera")
                foreach (var pr in procs)
                {
                    // Takes the first process whose module path can be read. Reading it can throw
                    // for some processes, so the loop moves on to the next one. The path is stored
                    // under the browser id, so a later close overwrites an earlier one.
                    try { string p = pr.MainModule.FileName; if (!string.IsNullOrEmpty(p)) { _reabrir[navegadorId] = p; break; } }
                    catch { }
                }

                Tarefa.Log("Fechando " + navegadorId + " (" + procs.Length + " processos)...");
                // A browser normally runs many processes, and only the ones with a main window
                // react to this request, so the kill pass below handles the rest.
                foreach (var pr in procs) { try { pr.CloseMainWindow(); } catch { } }
                Thread.Sleep(2500);
                // The list is fetched again so that processes which already exited aren't touched.
                // Processes started during the wait are also caught.
                foreach (var pr in Process.GetProcessesByName(proc))
                {
                    try { if (!pr.HasExited) pr.Kill(); } catch { }
                }
                // This pause gives the killed processes time to release their file locks before
                // Limpar starts deleting.
                Thread.Sleep(1200);
                Tarefa.Log("Navegador fechado.");
            }
            catch (Exception ex) { Tarefa.Log("Não consegui fechar: " + ex.Message); }
        }

        /// <summary>Mede o que cada navegador guarda no PC, agrupado por navegador.</summary>
        public static void Varrer()
        {
            // Each AlvoNav comes fresh from Alvos, so Medir adds its totals onto new objects on
            // every scan.
            var alvos = Alvos();
            if (alvos.Count == 0)
            {
                Tarefa.Log("Nenhum navegador encontrado neste computador.");
                // With no browsers found, the result still has the same shape, an empty
                // "navegadores" array and a total of 0, so consumers get a valid empty result.
                Tarefa.Resultado = J.Obj(J.PS("tipo", "navegadores"), J.P("navegadores", "[]"), J.PN("totalBytes", 0));
                return;
            }

            long total = 0;
            int feitos = 0;
            // agrupa por navegador para mostrar como "seu navegador tem X de cache"
            var porNav = new Dictionary<string, List<string>>();
            var totalPorNav = new Dictionary<string, long>();
            var ordem = new List<string>();

            foreach (AlvoNav a in alvos)
            {
                if (Tarefa.Cancelada) break;
                // Progress is calculated before the counter goes up, so it shows the share already
                // done. With 10 targets it goes 0, 10, … 90, and the final 100 is set after the
                // loop.
                Tarefa.Progresso = (int)(100.0 * feitos / alvos.Count); feitos++;
                // Unavailable entries aren't measured, but they are still grouped below, so the
                // interface can show the notice.
                if (a.Categoria != "historico_nao")
                {
                    Tarefa.Log("Analisando " + a.Navegador + " (" + a.Perfil + "): " + a.Rotulo);
                    foreach (string c in a.Caminhos) Medir(c, a);
                    total += a.Bytes;
                }

                string chave = a.Navegador;
                // The first time a browser name appears, its list, its running total and its place
                // in the output order are all created. Groups therefore follow the order of
                // Instalados.
                if (!porNav.ContainsKey(chave)) { porNav[chave] = new List<string>(); totalPorNav[chave] = 0; ordem.Add(chave); }
                totalPorNav[chave] += a.Bytes;
                porNav[chave].Add(J.Obj(
                    J.PS("id", a.Id), J.PS("perfil", a.Perfil), J.PS("categoria", a.Categoria),
                    J.PS("rotulo", a.Rotulo), J.PS("descricao", a.Descricao),
                    J.PN("bytes", a.Bytes), J.PN("arquivos", a.Arquivos),
                    J.PB("indisponivel", a.Categoria == "historico_nao")));
            }

            var grupos = new List<string>();
            foreach (string nome in ordem)
            {
                // The browser id is rebuilt from its display name, which Aberto needs to find the
                // right process name.
                string id = IdDoNome(nome);
                int ab; bool aberto = Aberto(id, out ab);
                grupos.Add(J.Obj(
                    J.PS("id", id), J.PS("nome", nome),
                    J.PB("aberto", aberto), J.PN("processos", ab),
                    J.PN("bytes", totalPorNav[nome]),
                    J.P("itens", J.Arr(porNav[nome]))));
            }

            Tarefa.Progresso = 100;
            Tarefa.Log("");
            Tarefa.Log("Total nos navegadores: " + Ferramentas.Tam(total));
            Tarefa.Resultado = J.Obj(J.PS("tipo", "navegadores"), J.PN("totalBytes", total),
                                     J.P("navegadores", J.Arr(grupos)));
        }

        /// <summary>
        /// Maps a display name back to its id. "GX" is checked before "Opera" because "Opera GX"
        /// also contains "Opera". Any name not matched falls back to "firefox".
        /// </summary>
        private static string IdDoNome(string nome)
        {
            if (nome.IndexOf("Edge", StringComparison.OrdinalIgnoreCase) >= 0) return "edge";
            if (nome.IndexOf("Chrome", StringComparison.OrdinalIgnoreCase) >= 0) return "chrome";
            if (nome.IndexOf("Brave", StringComparison.OrdinalIgnoreCase) >= 0) return "brave";
            if (nome.IndexOf("GX", StringComparison.OrdinalIgnoreCase) >= 0) return "operagx";
            if (nome.IndexOf("Opera", StringComparison.OrdinalIgnoreCase) >= 0) return "opera";
            if (nome.IndexOf("Vivaldi", StringComparison.OrdinalIgnoreCase) >= 0) return "vivaldi";
            return "firefox";
        }

        /// <summary>
        /// Adds the size and file count of one path onto the target, so calling it once per path
        /// gives the category's total. A file counts directly. A folder is walked with an explicit
        /// stack, with no recursion, and a path that doesn't exist adds nothing.
        /// </summary>
        internal static void Medir(string caminho, AlvoNav a)
        {
            try
            {
                if (File.Exists(caminho)) { a.Bytes += new FileInfo(caminho).Length; a.Arquivos++; return; }
                if (!Directory.Exists(caminho)) return;
                var pilha = new Stack<string>(); pilha.Push(caminho);
                while (pilha.Count > 0)
                {
                    string d = pilha.Pop();
                    // Each folder and each file has its own error handling, so a locked or
                    // unreadable item is simply left out of the totals and the walk carries on.
                    try { foreach (string f in Directory.GetFiles(d)) try { a.Bytes += new FileInfo(f).Length; a.Arquivos++; } catch { } } catch { }
                    try { foreach (string s in Directory.GetDirectories(d)) pilha.Push(s); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Limpa as categorias escolhidas dos navegadores escolhidos.
        /// ids = id dos alvos (navegador + "|" + perfil + "|" + categoria).
        /// </summary>
        public static void Limpar(string[] ids, bool fechar)
        {
            // Works in three steps: close or warn about the browsers involved, delete the paths of
            // each selected target, then relaunch whatever Fechar closed. Requested ids that match
            // no current target are silently ignored.
            var alvos = Alvos();

            // 1) fecha os navegadores alvo (reabre no fim se precisar)
            var navsParaFechar = new List<string>();
            foreach (string id in ids)
            {
                // The browser id is the text before the first "|" in the target id, so each
                // browser is handled only once even when several of its categories are selected.
                string nav = id.Split('|')[0];
                if (!navsParaFechar.Contains(nav)) navsParaFechar.Add(nav);
            }
            foreach (string nav in navsParaFechar)
            {
                int q;
                if (Aberto(nav, out q))
                {
                    // Without permission to close, cleanup still runs, but files that are in use
                    // are counted as skipped instead of deleted.
                    if (fechar) Fechar(nav);
                    else { Tarefa.Log("ATENÇÃO: " + nav + " está aberto (" + q + " processos). Os arquivos em uso não serão apagados."); Tarefa.Log("Feche o navegador e rode de novo, ou marque a opção de fechar antes de limpar."); }
                }
            }

            long liberado = 0;
            int apagados = 0, pulados = 0;

            // 2) apaga os caminhos de cada alvo escolhido
            foreach (AlvoNav a in alvos)
            {
                // The outer loop goes over all targets and keeps only the ones requested. Deletion
                // therefore follows the order of Alvos, not the order of the ids passed in.
                if (Array.IndexOf(ids, a.Id) < 0) continue;
                if (a.Categoria == "historico_nao") continue;
                if (Tarefa.Cancelada) break;

                Tarefa.Log("");
                Tarefa.Log("=== " + a.Navegador + " (" + a.Perfil + ") — " + a.Rotulo + " ===");
                // The totals are passed by reference, so every path adds to the same counters
                // across all targets.
                foreach (string c in a.Caminhos) Apagar(c, ref liberado, ref apagados, ref pulados);
                Tarefa.Log("Parcial: " + Ferramentas.Tam(liberado));
            }

            // 3) reabre os navegadores que fechamos
            if (fechar)
            {
                foreach (string nav in navsParaFechar)
                {
                    string exe;
                    // Only browsers that Fechar actually closed and recorded are relaunched, and
                    // only if their executable still exists.
                    if (_reabrir.TryGetValue(nav, out exe) && !string.IsNullOrEmpty(exe) && File.Exists(exe))
                    {
                        // The executable is started through explorer.exe with its path in quotes,
                        // so paths containing spaces, such as Program Files, still work.
                        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + exe + "\"") { UseShellExecute = true });
                              Tarefa.Log("Reabrindo " + Path.GetFileNameWithoutExtension(exe) + "..."); }
                        catch (Exception ex) { Tarefa.Log("Não consegui reabrir o navegador: " + ex.Message); }
                    }
                }
                // Clearing the map stops a later run from relaunching browsers that this run
                // recorded.
                _reabrir.Clear();
                Thread.Sleep(1200);
            }

            Tarefa.Log("");
            Tarefa.Log("=== FIM ===");
            Tarefa.Log("Espaço liberado nos navegadores: " + Ferramentas.Tam(liberado));
            Tarefa.Log("Arquivos apagados: " + apagados + "   |   em uso, pulados: " + pulados);
            // More than 20 skipped files is taken as a sign that the browser is still running, and
            // the user is told so.
            if (pulados > 20) Tarefa.Log("Muitos arquivos em uso: feche o navegador antes de limpar para liberar tudo.");
            // "reaberto" reflects the fechar option, not whether a relaunch actually happened.
            Tarefa.Resultado = J.Obj(J.PS("tipo", "navegadores_fim"),
                J.PN("liberadoBytes", liberado), J.PN("apagados", apagados), J.PN("pulados", pulados),
                J.PB("reaberto", fechar),
                J.PS("resumo", "Navegadores: " + Ferramentas.Tam(liberado) + " liberados em " + apagados + " arquivos." + (fechar ? " O navegador foi reaberto." : "")));
        }

        /// <summary>
        /// Apaga um arquivo ou o conteúdo de uma pasta (a pasta em si fica), somando o que saiu e
        /// o que ficou em uso.
        /// </summary>
        internal static void Apagar(string c, ref long liberado, ref int apagados, ref int pulados)
        {
            // A single file is deleted, and its size counts as freed only after File.Delete
            // returns. Any failure counts as one skipped file.
            if (File.Exists(c))
            {
                try { long t = new FileInfo(c).Length; File.Delete(c); liberado += t; apagados++; }
                catch { pulados++; }
                return;
            }
            if (!Directory.Exists(c)) return;

            var pilha = new Stack<string>(); pilha.Push(c);
            var pastas = new List<string>();
            // Collects every folder under c before deleting anything. Because a parent is added
            // before its children, pastas[0] is always c itself.
            while (pilha.Count > 0) { string d = pilha.Pop(); pastas.Add(d); try { foreach (string s in Directory.GetDirectories(d)) pilha.Push(s); } catch { } }
            foreach (string d in pastas)
            {
                try
                {
                    foreach (string f in Directory.GetFiles(d))
                    {
                        // The read-only flag is cleared before deleting, since a read-only file
                        // would otherwise make Delete fail. The length is read before the delete
                        // so that the freed space can still be counted.
                        try { FileInfo fi = new FileInfo(f); long t = fi.Length; if (fi.IsReadOnly) fi.IsReadOnly = false; fi.Delete(); liberado += t; apagados++; }
                        catch { pulados++; }
                    }
                }
                catch { }
            }
            // Goes backwards so that child folders are removed before their parents, which lets a
            // parent become empty in the same pass. It stops at index 1, so the root folder c is
            // kept, and any folder that still holds skipped files stays.
            for (int i = pastas.Count - 1; i >= 1; i--)
                try { if (Directory.GetFiles(pastas[i]).Length == 0 && Directory.GetDirectories(pastas[i]).Length == 0) Directory.Delete(pastas[i]); } catch { }
        }

        // navegador -> caminho do exe, anotado para reabrir depois de limpar
        private static readonly Dictionary<string, string> _reabrir = new Dictionary<string, string>();
    }
}
