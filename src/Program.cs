/*
 * Runs one executable in several modes chosen by command-line flags: guardian, uninstall, install,
 * or, only with "--agente", the monitoring agent, while any other launch falls through to an
 * interactive install. Embedded dependency DLLs are resolved through a handler registered before
 * anything else runs. In agent mode a global named mutex keeps a single instance. The agent picks
 * a writable data folder, starts the collector and three background sampling threads, and starts
 * the local HTTP server, saving the port it got to a file. It then sets up remote support, the
 * agent and the tray icon, and runs a formless message loop until exit.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using System.Drawing;

namespace MonitorPC
{
    static class Program
    {
        public const string Versao = "2.1";
        public const bool Free = false;
        public const string Edicao = "pro";
        public const string Nome = "MonitorPC Remoto";
        public const string Sufixo = "_remoto";
        /// <summary>
        /// The "Global\\" prefix makes the mutex visible across all logon sessions, so only one
        /// agent with this suffix can hold it on the machine.
        /// </summary>
        internal const string MUTEX = "Global\\MonitorPC_Painel_v2" + Sufixo;
        public static Coletor Col;
        public static int Port = 0;
        public static bool IsAdmin = false;
        public static string PastaDados = "";
        /// <summary>
        /// Read by the three sampling threads and cleared only after the message loop ends;
        /// volatile so their loops see the change.
        /// </summary>
        static volatile bool _rodando = true;
        public static NotifyIcon _tray;
        static Mutex _mutex;

        [STAThread]
        static void Main(string[] args)
        {
            // Registered first so any type from an embedded DLL, touched later inside Iniciar, can
            // already be resolved.
            AppDomain.CurrentDomain.AssemblyResolve += ResolverEmbutido;
            IsAdmin = VerificarAdmin();

            // O mesmo executavel tambem roda como guardiao.
            if (TemArg(args, "--guardiao")) { GuardiaoHost.Rodar(); return; }
            // Checks run in order, so "--guardiao" beats everything and "--desinstalar" beats
            // "--instalar"; with no recognised flag the install runs non-silently.
            bool silencioso = TemArg(args, "--silencioso");
            if (TemArg(args, "--desinstalar")) { Application.EnableVisualStyles(); Gerenciado.Desinstalar(silencioso); return; }
            if (TemArg(args, "--instalar")) { Application.EnableVisualStyles(); Gerenciado.Instalar(silencioso); return; }
            if (!TemArg(args, "--agente")) { Application.EnableVisualStyles(); Gerenciado.Instalar(false); return; }
            Iniciar(args);
        }

        /// <summary>
        /// Whole-argument match ignoring case: "--AGENTE" matches "--agente", but "--agente=1" does
        /// not.
        /// </summary>
        static bool TemArg(string[] args, string alvo)
        {
            foreach (string a in args)
                if (String.Equals(a, alvo, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // As dependencias ficam embutidas no executavel como recursos "lib.*.dll".
        static Assembly ResolverEmbutido(object sender, ResolveEventArgs e)
        {
            try
            {
                string nome = new AssemblyName(e.Name).Name + ".dll";
                Assembly atual = Assembly.GetExecutingAssembly();
                using (Stream s = atual.GetManifestResourceStream("lib." + nome))
                {
                    // Returning null lets the runtime report its normal load failure; any
                    // exception below ends the same way.
                    if (s == null) return null;
                    byte[] b = new byte[s.Length];
                    int lido = 0, n;
                    while (lido < b.Length && (n = s.Read(b, lido, b.Length - lido)) > 0) lido += n;
                    return Assembly.Load(b);
                }
            }
            catch { return null; }
        }

        // Separada para so resolver as DLLs embutidas DEPOIS do Main ter se registrado.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Iniciar(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // These two flags are matched case-sensitively, unlike TemArg.
            bool semElevar = false, viaElevacao = false;
            foreach (string a in args)
            {
                if (a == "--sem-elevar") semElevar = true;
                if (a == "--elevado") { viaElevacao = true; semElevar = true; }
            }
            // Overrides the parsed value, so the UAC prompt block below is skipped whatever the
            // flags; viaElevacao still takes effect.
            semElevar = true; // a elevacao silenciosa do agente é retirada
            IsAdmin = VerificarAdmin();
            PastaDados = EscolherPastaDados();
            bool primeira;
            // primeira is true only if this process created the mutex and therefore owns it.
            _mutex = new Mutex(true, MUTEX, out primeira);
            // An instance started by RelancarElevado waits up to 9 s for the old one, which exits
            // about 1.5 s after relaunching. An abandoned mutex counts as acquired, because its
            // owner has already died.
            if (!primeira && viaElevacao)
            {
                try { if (_mutex.WaitOne(9000)) primeira = true; }
                catch (AbandonedMutexException) { primeira = true; }
            }
            // A second instance exits silently, without showing anything.
            if (!primeira) { return; }

            // pergunta de elevar antes do painel subir (a segunda janela some)
            if (!IsAdmin && !semElevar)
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, "--sem-elevar");
                    psi.UseShellExecute = true; psi.Verb = "runas";
                    Process.Start(psi);
                    _mutex.ReleaseMutex(); return;
                }
                catch {} /* recusou o UAC: segue sem admin */
            }

            // The collector must exist before the threads start, since all three dereference Col.
            Col = new Coletor();
            Col.Win.PastaDados = PastaDados;
            Col.Iniciar();

            // informacao de executavel e sensores fixos nao disputa mais tempo com o painel
            new Thread(delegate() {
                Col.CarregarInfoWindows();
                Col.AtualizarLentoWmi();
                Col.LerEventos();
                // Slow WMI refresh every 20 s; events are re-read every 30th pass, i.e. roughly
                // every 600 s.
                int n = 0;
                while (_rodando) {
                    Thread.Sleep(20000);
                    Col.AtualizarLentoWmi();
                    n++;
                    if (n % 30 == 0) Col.LerEventos();
                }
            }) { IsBackground = true }.Start();

            // volume logico e placa de vídeo mudam sem precisar esperar o WMI pesado
            new Thread(delegate() {
                while (_rodando) {
                    // Fast loop, about every 1.5 s.
                    Col.AtualizarRapidoWmi();
                    Thread.Sleep(1500);
                }
            }) { IsBackground = true }.Start();

            // sensores rapidos isolados: erro em um relogio nao derruba o loop
            new Thread(delegate() {
                while (_rodando) {
                    try { Col.Atualizar(); } catch {}
                    try { Estresse.VerificarSeguranca(Col.UltimaCpuTemp, Col.UltimaGpuTemp); } catch {}
                    // Em desuso o agente amostra bem mais devagar para nao competir com jogos/apps
                    bool ocioso = !Estresse.Ativo && (DateTime.UtcNow - Col.UltimoAcesso).TotalSeconds > 30;
                    Thread.Sleep(ocioso ? 4000 : 1000);
                }
            }) { IsBackground = true }.Start();

            // Passes the bounds 8899 and 8949; only a positive result is treated as a bound port
            // and saved, otherwise Port stays 0.
            Port = Servidor.Iniciar(8899, 8949);
            if (Port > 0)
            {
                SalvarPorta(Port);
            }
            Col.Win.PastaDados = PastaDados;
            Remoto.PrepararUI();

            Agente.Iniciar();

            MontarBandeja();

            // With no form, Run returns only on Application.Exit. Afterwards the loops are
            // stopped, the icon is hidden so it does not linger, the collector is closed, and
            // Environment.Exit also ends the background threads.
            Application.Run();
            _rodando = false;
            try { if (_tray != null) _tray.Visible = false; } catch {}
            try { Col.Fechar(); } catch {}
            Environment.Exit(0);
        }

        // Relanca o agente instalado pedindo elevacao (UAC) e encerra este processo.
        public static bool RelancarElevado(out string erro)
        {
            erro = null;
            // Already elevated: reports success without relaunching.
            if (IsAdmin) return true;
            try
            {
                string exe = Gerenciado.ExeInstalado;
                // "--agente" routes the new process to Iniciar, and "--elevado" makes it wait for
                // this one's mutex.
                string args = "--agente --elevado";
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                Process.Start(psi);
                // The delay gives the elevated process time to start before this one exits and
                // frees the mutex. The method returns true at once, before the exit happens.
                ThreadPool.QueueUserWorkItem(delegate {
                    Thread.Sleep(1500);
                    try { Application.Exit(); } catch {}
                    try { Environment.Exit(0); } catch {}
                });
                return true;
            }
            catch (Exception ex)
            {
                // Any Win32Exception is reported as a refused prompt; other exceptions report
                // their own message.
                erro = "O usuario nao aprovou o pedido de administrador.";
                if (!(ex is System.ComponentModel.Win32Exception)) erro = ex.Message;
                return false;
            }
        }

        // ---------- bandeja do sistema ----------
        public static void Balao(string titulo, string texto)
        {
            // Balloons are dropped once the user hides the icon from the menu.
            try { if (_tray != null && _tray.Visible) _tray.ShowBalloonTip(6000, titulo, texto, ToolTipIcon.Info); }
            catch {}
        }

        static bool VerificarAdmin()
        {
            try
            {
                // Under UAC a non-elevated token fails this check even for an administrator
                // account.
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                { WindowsPrincipal wp = new WindowsPrincipal(id); return wp.IsInRole(WindowsBuiltInRole.Administrator); }
            }
            catch { return false; }
        }

        // Prefere a pasta de dados gerenciada; senao a pasta do executavel, se gravavel;
        // por ultimo o LocalApplicationData do usuario.
        static string EscolherPastaDados()
        {
            try
            {
                Directory.CreateDirectory(Gerenciado.PastaDadosGerenciada);
                return Gerenciado.PastaDadosGerenciada;
            }
            catch {}
            // Writing and deleting a probe file tests real write access, which an existing
            // directory does not guarantee.
            string dir; string teste; try { dir = Path.GetDirectoryName(Application.ExecutablePath); teste = Path.Combine(dir, "_escrita.tmp"); File.WriteAllText(teste, "x"); File.Delete(teste); return dir; }
            catch {}
            string alt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MonitorPC");
            // Returned even if creating it failed.
            try { Directory.CreateDirectory(alt); } catch {}
            return alt;
        }

        public static string CaminhoDados(string arquivo) { return Path.Combine(PastaDados, arquivo); }

        static void SalvarPorta(int p)
        {
            // Invariant culture keeps the number as plain digits, e.g. "8899" in
            // "porta_remoto.txt".
            try { File.WriteAllText(CaminhoDados("porta" + Sufixo + ".txt"), p.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            catch {}
        }
        static int LerPortaSalva()
        {
            try
            {
                // Same folder order as the agent uses; the first file with a positive integer
                // wins, otherwise 0.
                string[] dirs = { EscolherPastaDados(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MonitorPC") };
                foreach (string d in dirs)
                {
                    string a = Path.Combine(d, "porta" + Sufixo + ".txt");
                    int p;
                    if (File.Exists(a) && Int32.TryParse(File.ReadAllText(a).Trim(), out p) && p > 0) return p;
                }
            }
            catch {}
            return 0;
        }

        public static void AbrirNavegador(int porta)
        {
            try { Process.Start("http://127.0.0.1:" + porta + "/"); }
            catch {}
        }

        static void MontarBandeja()
        {
            _tray = new NotifyIcon();
            // Falls back to the generic application icon if extraction throws or yields null.
            try { _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { _tray.Icon = SystemIcons.Application; }
            if (_tray.Icon == null) _tray.Icon = SystemIcons.Application;
            _tray.Text = Nome + " — painel em http://127.0.0.1:" + Port;
            _tray.Visible = true;

            ContextMenuStrip cm = new ContextMenuStrip();
            cm.Items.Add("Abrir painel", null, delegate { AbrirNavegador(Port); });
            cm.Items.Add("Copiar endereço do painel", null, delegate { try { Clipboard.SetText("http://127.0.0.1:" + Port + "/"); } catch{} });
            cm.Items.Add("Situacao do suporte remoto", null, delegate {
                MessageBox.Show(Agente.Descricao() + (Remoto.Ativo ? "\r\nSessao remota ATIVA (" + Remoto.Modo + ") com " + Remoto.Tecnico + "." : ""), Nome, MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            cm.Items.Add("Encerrar sessao remota agora", null, delegate { Remoto.Parar("Sessao encerrada pelo usuario do computador."); });
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("Abrir pasta de dados", null, delegate { try { Process.Start("explorer.exe", "\"" + PastaDados + "\""); } catch{} });
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("Fechar este icone (continua rodando)", null, delegate { _tray.Visible = false; });
            cm.Items.Add("Remover o MonitorPC deste PC...", null, delegate { Gerenciado.Desinstalar(false); });
            _tray.ContextMenuStrip = cm;
            _tray.DoubleClick += delegate { AbrirNavegador(Port); };
            _tray.BalloonTipClicked += delegate { AbrirNavegador(Port); };

            // The admin text invites a click, which BalloonTipClicked turns into opening the
            // panel.
            string aviso = IsAdmin ? "Rodando em segundo plano. Clique aqui para abrir o painel."
                                   : "Rodando SEM administrador: vários sensores ficam indisponíveis.";
            _tray.ShowBalloonTip(4000, Nome + " " + Versao, aviso, ToolTipIcon.Info);
        }
    }
}
