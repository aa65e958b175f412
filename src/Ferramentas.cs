using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace MonitorPC
{
    // As ferramentas de reparo do painel. Cada uma roda dentro de Tarefa.Iniciar: registra o que
    // faz com Tarefa.Log e termina com Tarefa.Resultado (JSON com "tipo").
    internal static class Ferramentas
    {
        internal const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string Planos = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";

        public static string Tam(long bytes)
        {
            string[] unid = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes; int i = 0;
            while (v >= 1024 && i < unid.Length - 1) { v /= 1024; i++; }
            return v.ToString(i == 0 ? "0" : "0.#", CultureInfo.GetCultureInfo("pt-BR")) + " " + unid[i];
        }

        // ------------------------------------------------------------- arquivos temporários
        private static string Em(string raiz, string sub) { return string.IsNullOrEmpty(raiz) ? null : Path.Combine(raiz, sub); }

        private static List<AlvoNav> AlvosLimpeza()
        {
            string win = Environment.GetEnvironmentVariable("SystemRoot");
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string comum = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var l = new List<AlvoNav>();
            Action<string, string, string, string[]> add = (id, rotulo, desc, caminhos) =>
            {
                AlvoNav a = new AlvoNav { Id = id, Categoria = id, Rotulo = rotulo, Descricao = desc };
                foreach (string c in caminhos) if (c != null) a.Caminhos.Add(c);
                l.Add(a);
            };
            add("temp_usuario", "Arquivos temporários do usuário", "Sobras de instaladores e programas. Sempre seguro.", new[] { Path.GetTempPath() });
            add("temp_windows", "Arquivos temporários do Windows", "Sobras do próprio Windows. Sempre seguro.", new[] { Em(win, "Temp") });
            add("update", "Downloads do Windows Update", "Atualizações já instaladas. O Windows baixa de novo se precisar.", new[] { Em(win, @"SoftwareDistribution\Download") });
            add("dumps", "Despejos de memória de travamentos", "Arquivos gravados em telas azuis e travamentos.", new[] { Em(win, "Minidump"), Em(win, "MEMORY.DMP"), Em(local, "CrashDumps") });
            add("relatorios", "Relatórios de erro do Windows", "Relatórios de programas que travaram, já enviados ou não.", new[] { Em(comum, @"Microsoft\Windows\WER"), Em(local, @"Microsoft\Windows\WER") });
            var miniaturas = new List<string>();
            try { miniaturas.AddRange(Directory.GetFiles(Path.Combine(local, @"Microsoft\Windows\Explorer"), "thumbcache_*.db")); } catch { }
            add("miniaturas", "Cache de miniaturas", "Miniaturas de fotos e vídeos do Explorer. São refeitas quando você abre a pasta.", miniaturas.ToArray());
            return l;
        }

        public static void Varrer()
        {
            var alvos = AlvosLimpeza();
            var itens = new List<string>();
            long total = 0;
            for (int i = 0; i < alvos.Count && !Tarefa.Cancelada; i++)
            {
                AlvoNav a = alvos[i];
                Tarefa.Progresso = 100 * i / alvos.Count;
                Tarefa.Log("Medindo: " + a.Rotulo);
                foreach (string c in a.Caminhos) Navegadores.Medir(c, a);
                total += a.Bytes;
                itens.Add(J.Obj(J.PS("id", a.Id), J.PS("rotulo", a.Rotulo), J.PS("descricao", a.Descricao), J.PN("bytes", a.Bytes), J.PN("arquivos", a.Arquivos)));
            }
            Tarefa.Progresso = 100;
            Tarefa.Log("Total que pode ser apagado: " + Tam(total));
            Tarefa.Resultado = J.Obj(J.PS("tipo", "limpeza"), J.PN("totalBytes", total), J.P("itens", J.Arr(itens)));
        }

        public static void Limpar(string[] ids)
        {
            long liberado = 0; int apagados = 0, pulados = 0;
            foreach (AlvoNav a in AlvosLimpeza())
            {
                if (Array.IndexOf(ids, a.Id) < 0) continue;
                if (Tarefa.Cancelada) break;
                Tarefa.Log("Limpando: " + a.Rotulo);
                foreach (string c in a.Caminhos) Navegadores.Apagar(c, ref liberado, ref apagados, ref pulados);
            }
            Tarefa.Log("Espaço liberado: " + Tam(liberado) + "   |   arquivos apagados: " + apagados + "   |   em uso, pulados: " + pulados);
            Tarefa.Resultado = J.Obj(J.PS("tipo", "limpeza_fim"), J.PN("liberadoBytes", liberado), J.PN("apagados", apagados), J.PN("pulados", pulados),
                J.PS("resumo", Tam(liberado) + " liberados em " + apagados + " arquivos."));
        }

        // ------------------------------------------------------------- registro
        private sealed class Entrada
        {
            public RegistryKey Raiz; public string Chave, Valor, Nome, Motivo; // Valor null = a chave inteira
            // Sem vírgula, que separa os ids escolhidos no painel.
            public string Id { get { return ((Valor == null ? "chave|" : "valor|") + Raiz.Name + "\\" + Chave + "|" + Valor).Replace("%", "%25").Replace(",", "%2C"); } }
        }

        private static string Expandir(string s) { return Environment.ExpandEnvironmentVariables(s ?? "").Trim(); }

        // Separa o executável dos argumentos de uma linha de comando do Windows.
        internal static void SepararComando(string linha, out string exe, out string args)
        {
            linha = Expandir(linha);
            int fim;
            if (linha.StartsWith("\"")) { fim = linha.IndexOf('"', 1); exe = fim < 0 ? linha.Trim('"') : linha.Substring(1, fim - 1); args = fim < 0 ? "" : linha.Substring(fim + 1).Trim(); return; }
            // Sem aspas: até o ".exe" (o caminho pode ter espaços) ou, sem ".exe", até o primeiro espaço.
            fim = linha.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            fim = fim >= 0 ? fim + 4 : linha.IndexOf(' ');
            if (fim < 0) { exe = linha; args = ""; return; }
            exe = linha.Substring(0, fim); args = linha.Substring(fim).Trim();
        }

        // Órfão: aponta para um arquivo com caminho completo que não existe mais. Um nome sem
        // pasta (rundll32, msiexec) é procurado pelo Windows no PATH e não conta.
        internal static bool Orfao(string comando)
        {
            string exe, args;
            SepararComando(comando, out exe, out args);
            return exe.Length > 0 && Path.IsPathRooted(exe) && !File.Exists(exe) && !Directory.Exists(exe);
        }

        private static List<Entrada> Orfaos()
        {
            var l = new List<Entrada>();
            foreach (RegistryKey raiz in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (RegistryKey k = raiz.OpenSubKey(Run))
                    if (k != null) foreach (string n in k.GetValueNames())
                        if (Orfao(Convert.ToString(k.GetValue(n)))) l.Add(new Entrada { Raiz = raiz, Chave = Run, Valor = n, Nome = "Inicialização: " + n, Motivo = Convert.ToString(k.GetValue(n)) });
                using (RegistryKey k = raiz.OpenSubKey(Uninstall))
                    if (k != null) foreach (string s in k.GetSubKeyNames())
                        using (RegistryKey e = k.OpenSubKey(s))
                        {
                            string un = e == null ? null : e.GetValue("UninstallString") as string;
                            if (!string.IsNullOrEmpty(un) && Orfao(un)) l.Add(new Entrada { Raiz = raiz, Chave = Uninstall + "\\" + s, Nome = "Programa desinstalado: " + (e.GetValue("DisplayName") ?? s), Motivo = un });
                        }
            }
            const string appPaths = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(appPaths))
                if (k != null) foreach (string s in k.GetSubKeyNames())
                    using (RegistryKey e = k.OpenSubKey(s))
                    {
                        string p = e == null ? null : e.GetValue("") as string;
                        if (!string.IsNullOrEmpty(p) && Orfao(p)) l.Add(new Entrada { Raiz = Registry.LocalMachine, Chave = appPaths + "\\" + s, Nome = "Atalho de programa: " + s, Motivo = p });
                    }
            const string dlls = @"Software\Microsoft\Windows\CurrentVersion\SharedDLLs";
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(dlls))
                if (k != null) foreach (string n in k.GetValueNames())
                    if (Orfao("\"" + n + "\"")) l.Add(new Entrada { Raiz = Registry.LocalMachine, Chave = dlls, Valor = n, Nome = "DLL compartilhada: " + Path.GetFileName(n), Motivo = n });
            return l;
        }

        public static void VarrerRegistro()
        {
            var itens = new List<string>();
            foreach (Entrada e in Orfaos())
            {
                Tarefa.Log("Órfã: " + e.Nome + " -> " + e.Motivo);
                itens.Add(J.Obj(J.PS("id", e.Id), J.PS("nome", e.Nome), J.PS("chave", e.Raiz.Name + "\\" + e.Chave), J.PS("aponta", e.Motivo)));
            }
            Tarefa.Log(itens.Count + " entradas órfãs encontradas.");
            Tarefa.Resultado = J.Obj(J.PS("tipo", "registro"), J.PN("total", itens.Count), J.P("itens", J.Arr(itens)));
        }

        public static void LimparRegistro(string[] ids)
        {
            // Só o que ainda é órfão agora: ids de uma varredura antiga que não batem mais são ignorados.
            var escolhidas = Orfaos().FindAll(e => Array.IndexOf(ids, e.Id) >= 0);
            if (escolhidas.Count == 0)
            {
                Tarefa.Log("Nenhuma das entradas escolhidas continua órfã.");
                Tarefa.Resultado = J.Obj(J.PS("tipo", "registro_fim"), J.PN("removidas", 0), J.PS("backup", null), J.PS("resumo", "Nada para remover."));
                return;
            }
            var reg = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
            foreach (Entrada e in escolhidas)
                using (RegistryKey k = e.Raiz.OpenSubKey(e.Chave)) Exportar(reg, k, e.Valor);
            string backup = Program.CaminhoDados("backup_registro_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".reg");
            File.WriteAllText(backup, reg.ToString(), Encoding.Unicode);
            Tarefa.Log("Backup gravado em " + backup);
            int removidas = 0;
            foreach (Entrada e in escolhidas)
            {
                try
                {
                    if (e.Valor == null) e.Raiz.DeleteSubKeyTree(e.Chave);
                    else using (RegistryKey k = e.Raiz.OpenSubKey(e.Chave, true)) k.DeleteValue(e.Valor);
                    removidas++;
                    Tarefa.Log("Removida: " + e.Nome);
                }
                catch (Exception ex) { Tarefa.Log("Não consegui remover " + e.Nome + ": " + ex.Message); }
            }
            Tarefa.Resultado = J.Obj(J.PS("tipo", "registro_fim"), J.PN("removidas", removidas), J.PS("backup", backup),
                J.PS("resumo", removidas + " entradas removidas. Backup em " + Path.GetFileName(backup) + "."));
        }

        // Grava a chave (ou só um valor dela) no formato .reg, para poder importar de volta.
        private static void Exportar(StringBuilder sb, RegistryKey k, string soValor)
        {
            sb.Append("\r\n[").Append(k.Name).Append("]\r\n");
            foreach (string n in soValor != null ? new[] { soValor } : k.GetValueNames())
            {
                object v = k.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                bool expandir = k.GetValueKind(n) == RegistryValueKind.ExpandString;
                sb.Append(n.Length == 0 ? "@" : "\"" + n.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"").Append('=');
                if (v is string && !expandir) sb.Append('"').Append(((string)v).Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
                else if (v is int) sb.Append("dword:").Append(((int)v).ToString("x8"));
                else
                {
                    byte[] b = v is byte[] ? (byte[])v : v is long ? BitConverter.GetBytes((long)v) : Encoding.Unicode.GetBytes((expandir ? (string)v : string.Join("\0", (string[])v) + "\0") + "\0");
                    sb.Append(v is byte[] ? "hex:" : v is long ? "hex(b):" : expandir ? "hex(2):" : "hex(7):").Append(BitConverter.ToString(b).Replace('-', ',').ToLowerInvariant());
                }
                sb.Append("\r\n");
            }
            if (soValor == null)
                foreach (string s in k.GetSubKeyNames()) using (RegistryKey sub = k.OpenSubKey(s)) Exportar(sb, sub, null);
        }

        // ------------------------------------------------------------- inicialização
        private static string ArqDesativados { get { return Program.CaminhoDados("inicio_desativados.txt"); } }

        private static List<string[]> Inicializacao()
        {
            // id, nome, comando, origem
            var l = new List<string[]>();
            foreach (RegistryKey raiz in new[] { Registry.CurrentUser, Registry.LocalMachine })
                using (RegistryKey k = raiz.OpenSubKey(Run))
                    if (k != null) foreach (string n in k.GetValueNames())
                        l.Add(new[] { "reg|" + raiz.Name + "|" + n, n, Convert.ToString(k.GetValue(n)), raiz == Registry.CurrentUser ? "Registro (usuário)" : "Registro (todos os usuários)" });
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
            {
                string pasta = Environment.GetFolderPath(f);
                if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta)) continue;
                foreach (string a in Directory.GetFiles(pasta))
                    if (!a.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase))
                        l.Add(new[] { "pasta|" + a, Path.GetFileNameWithoutExtension(a), a, "Pasta Inicializar" });
            }
            return l;
        }

        private static RegistryKey RaizPorNome(string nome) { return nome == Registry.LocalMachine.Name ? Registry.LocalMachine : Registry.CurrentUser; }

        public static void ListarInicializacao()
        {
            var itens = new List<string>();
            foreach (string[] e in Inicializacao())
            {
                Tarefa.Log(e[1] + ": " + e[2]);
                itens.Add(J.Obj(J.PS("id", e[0]), J.PS("nome", e[1]), J.PS("comando", e[2]), J.PS("origem", e[3])));
            }
            int desativados = File.Exists(ArqDesativados) ? File.ReadAllLines(ArqDesativados).Length : 0;
            Tarefa.Resultado = J.Obj(J.PS("tipo", "inicializacao"), J.PN("desativados", desativados), J.P("itens", J.Arr(itens)));
        }

        public static void DesativarInicio(string id)
        {
            string[] e = Inicializacao().Find(x => x[0] == id);
            if (e == null) throw new Exception("Este item não está mais na inicialização.");
            string[] p = id.Split(new[] { '|' }, 3);
            if (p[0] == "reg")
            {
                // Guarda antes de apagar, como estava gravado (sem expandir) e com o tipo, para o Restaurar pôr de volta.
                using (RegistryKey k = RaizPorNome(p[1]).OpenSubKey(Run, true))
                {
                    File.AppendAllText(ArqDesativados, "reg\t" + p[1] + "\t" + p[2] + "\t" + k.GetValue(p[2], "", RegistryValueOptions.DoNotExpandEnvironmentNames) + "\t" + k.GetValueKind(p[2]) + Environment.NewLine);
                    k.DeleteValue(p[2]);
                }
            }
            else
            {
                string guarda = Program.CaminhoDados("inicio_desativados");
                Directory.CreateDirectory(guarda);
                string destino = Path.Combine(guarda, Path.GetFileName(p[1]));
                File.AppendAllText(ArqDesativados, "pasta\t" + p[1] + "\t" + destino + Environment.NewLine);
                File.Move(p[1], destino);
            }
            Tarefa.Log("Desativado: " + e[1]);
            Tarefa.Resultado = J.Obj(J.PS("tipo", "inicio_desativado"), J.PS("nome", e[1]), J.PS("resumo", e[1] + " não abre mais com o Windows."));
        }

        public static void RestaurarInicio()
        {
            int n = 0;
            if (File.Exists(ArqDesativados))
            {
                foreach (string linha in File.ReadAllLines(ArqDesativados))
                {
                    string[] p = linha.Split('\t');
                    if (p[0] == "reg")
                        using (RegistryKey k = RaizPorNome(p[1]).CreateSubKey(Run)) k.SetValue(p[2], p[3], (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), p[4]));
                    else if (File.Exists(p[2])) File.Move(p[2], p[1]);
                    else continue;
                    Tarefa.Log("Restaurado: " + (p[0] == "reg" ? p[2] : Path.GetFileName(p[1])));
                    n++;
                }
                File.Delete(ArqDesativados);
            }
            Tarefa.Resultado = J.Obj(J.PS("tipo", "inicio_restaurado"), J.PN("restaurados", n), J.PS("resumo", n + " itens voltaram para a inicialização."));
        }

        // ------------------------------------------------------------- programas instalados
        private static List<string[]> Programas()
        {
            // id, nome, versao, editor, comando de desinstalar
            var l = new List<string[]>();
            foreach (RegistryKey raiz in new[] { Registry.LocalMachine, Registry.CurrentUser })
                foreach (string chave in new[] { Uninstall, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                    using (RegistryKey k = raiz.OpenSubKey(chave))
                        if (k != null) foreach (string s in k.GetSubKeyNames())
                            using (RegistryKey e = k.OpenSubKey(s))
                            {
                                string nome = e == null ? null : e.GetValue("DisplayName") as string;
                                string un = e == null ? null : e.GetValue("UninstallString") as string;
                                if (string.IsNullOrEmpty(nome) || string.IsNullOrEmpty(un) || Convert.ToInt32(e.GetValue("SystemComponent", 0)) == 1) continue;
                                l.Add(new[] { raiz.Name + "\\" + chave + "\\" + s, nome, e.GetValue("DisplayVersion") as string, e.GetValue("Publisher") as string, un });
                            }
            l.Sort((a, b) => string.Compare(a[1], b[1], StringComparison.CurrentCultureIgnoreCase));
            return l;
        }

        public static void ListarProgramas()
        {
            var itens = new List<string>();
            foreach (string[] p in Programas())
                itens.Add(J.Obj(J.PS("id", p[0]), J.PS("nome", p[1]), J.PS("versao", p[2]), J.PS("editor", p[3]), J.PS("desinstalar", p[4])));
            Tarefa.Log(itens.Count + " programas instalados.");
            Tarefa.Resultado = J.Obj(J.PS("tipo", "programas"), J.P("itens", J.Arr(itens)));
        }

        public static void Desinstalar(string id)
        {
            string[] p = Programas().Find(x => x[0] == id);
            if (p == null) throw new Exception("Este programa não está mais instalado.");
            string exe, args;
            SepararComando(p[4], out exe, out args);
            Tarefa.Log("Desinstalando " + p[1] + "...");
            Comando("desinstalar", p[1], exe, args);
        }

        // ------------------------------------------------------------- comandos do Windows
        // Roda os comandos em sequência; o resultado traz o código do último.
        private static void Comando(string tipo, string titulo, params string[] exeArgs)
        {
            int codigo = 0, passos = exeArgs.Length / 2;
            for (int i = 0; i < passos && !Tarefa.Cancelada; i++)
            {
                if (passos > 1) Tarefa.Progresso = 100 * i / passos;
                codigo = Tarefa.Executar(exeArgs[2 * i], exeArgs[2 * i + 1], false);
            }
            if (passos > 1) Tarefa.Progresso = 100;
            Tarefa.Resultado = J.Obj(J.PS("tipo", "comando"), J.PS("acao", tipo), J.PN("codigo", codigo), J.PB("ok", codigo == 0 && !Tarefa.Cancelada),
                J.PS("resumo", titulo + (codigo == 0 ? " — concluído." : " — terminou com código " + codigo + ".")));
        }

        public static void Otimizar(string vol) { Comando("disco_otimizar", "Otimização do disco " + vol, "defrag", vol + " /O /U /V"); }

        public static void Chkdsk(string vol, bool corrigir) { Comando("chkdsk", "Verificação do disco " + vol, "chkdsk", vol + (corrigir ? " /f /x" : " /scan")); }

        public static void Sfc() { Comando("sfc", "Verificação dos arquivos do Windows", "sfc", "/scannow"); }

        public static void Dism(bool limpar)
        {
            Comando("dism", limpar ? "Limpeza do WinSxS" : "Reparo da imagem do Windows", "dism", limpar ? "/Online /Cleanup-Image /StartComponentCleanup" : "/Online /Cleanup-Image /RestoreHealth");
        }

        public static void Rede()
        {
            Comando("rede", "Redefinição da rede", "ipconfig", "/flushdns", "netsh", "winsock reset", "netsh", "int ip reset", "ipconfig", "/release", "ipconfig", "/renew");
        }

        public static void FilaImpressao()
        {
            Tarefa.Executar("net", "stop spooler /y", false);
            long liberado = 0; int apagados = 0, pulados = 0;
            string fila = Em(Environment.GetEnvironmentVariable("SystemRoot"), @"System32\spool\PRINTERS");
            if (fila != null) Navegadores.Apagar(fila, ref liberado, ref apagados, ref pulados);
            Tarefa.Log(apagados + " trabalhos de impressão removidos.");
            Comando("impressao", "Fila de impressão limpa", "net", "start spooler");
        }

        public static void Reiniciar() { Comando("reiniciar", "Reinício agendado em 60 segundos", "shutdown", "/r /t 60 /c \"MonitorPC: reiniciando o computador\""); }

        public static void InstalarDriver()
        {
            string pasta;
            if (Coletor.PawnIOPresente(out pasta)) Tarefa.Log("O driver de sensores já está instalado (" + pasta + ").");
            else Comando("driver_instalar", "Instalação do driver de sensores", "winget", "install --id namazso.PawnIO -e --silent --accept-source-agreements --accept-package-agreements");
            if (Coletor.PawnIOPresente(out pasta))
                Tarefa.Resultado = J.Obj(J.PS("tipo", "comando"), J.PS("acao", "driver_instalar"), J.PN("codigo", 0), J.PB("ok", true),
                    J.PS("resumo", "Driver de sensores instalado. Feche e abra o MonitorPC de novo."));
        }

        // ------------------------------------------------------------- planos de energia
        public static string PlanoAtivo()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Planos))
                return k == null ? "" : Convert.ToString(k.GetValue("ActivePowerScheme", ""));
        }

        public static void PlanosEnergia(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                int codigo = Tarefa.Executar("powercfg", "/setactive " + id, false);
                if (codigo != 0) Tarefa.Erro = "Não consegui ativar o plano (código " + codigo + ").";
            }
            string ativo = PlanoAtivo();
            var itens = new List<string>();
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Planos))
                if (k != null) foreach (string s in k.GetSubKeyNames())
                    using (RegistryKey p = k.OpenSubKey(s))
                    {
                        // O nome vem como "@%SystemRoot%\system32\powrprof.dll,-14,Economia de energia".
                        string nome = Convert.ToString(p.GetValue("FriendlyName", s));
                        nome = nome.Substring(nome.LastIndexOf(',') + 1);
                        bool eAtivo = string.Equals(s, ativo, StringComparison.OrdinalIgnoreCase);
                        Tarefa.Log((eAtivo ? "* " : "  ") + nome + " (" + s + ")");
                        itens.Add(J.Obj(J.PS("id", s), J.PS("nome", nome), J.PB("ativo", eAtivo)));
                    }
            Tarefa.Resultado = J.Obj(J.PS("tipo", "energia"), J.PS("ativo", ativo), J.P("planos", J.Arr(itens)));
        }
    }
}
