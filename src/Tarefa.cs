/*
 * Runs one long tool job at a time on a background thread and keeps its output as lines for the
 * panel to poll. Iniciar resets the shared state under the lock and starts the job. The job
 * reports through Log and Executar; Executar runs a command-line program, logs its output and
 * registers the process so Cancelar can kill it. EstadoJson snapshots everything for Servidor to
 * send. The status fields are public and volatile so HTTP threads can read them without the lock;
 * only the line list and the start check use _trava.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace MonitorPC
{
    // Roda tarefas demoradas (varredura, limpeza, verificacao do disco) em segundo
    // plano e guarda a saida em linhas, para o painel mostrar na tela. So roda UMA
    // por vez: elas mexem em arquivo, entao duas ao mesmo tempo so atrapalhariam.
    internal static class Tarefa
    {
        /// <summary>
        /// Guards _linhas and the check-and-set of Rodando in Iniciar.
        /// </summary>
        private static readonly object _trava = new object();
        private static readonly List<string> _linhas = new List<string>();
        private static Thread _thread;
        /// <summary>
        /// The running child process. Executar sets it so Cancelar can kill it, and it is cleared
        /// when the process exits or the job ends.
        /// </summary>
        private static Process _proc;

        public static volatile string Nome = null;       // null = nunca rodada
        public static volatile string Titulo = "";
        public static volatile bool Rodando;
        public static volatile bool Cancelada;
        public static volatile string Erro;
        public static volatile string Resultado = "null"; // JSON do resultado
        /// <summary>
        /// Fim is DateTime.MinValue while a job runs; EstadoJson uses the current time instead in
        /// that case.
        /// </summary>
        public static DateTime Inicio;
        public static DateTime Fim;
        public static volatile int Progresso;             // 0..100, ou -1 = nao informado

        public static bool Ocupado
        {
            get { return Rodando; }
        }

        // Devolve null se iniciou, ou a mensagem de por que nao iniciou.
        public static string Iniciar(string nome, string titulo, Action trabalho)
        {
            // Rodando is tested and set inside the same lock, so two simultaneous requests cannot
            // both start a job. Only the job thread's finally clears it.
            lock (_trava)
            {
                if (Rodando)
                {
                    return "Já existe uma ferramenta em execução (" + Titulo + "). Espere terminar ou cancele.";
                }
                // The previous job's lines, error and result are discarded here. Resultado goes
                // back to the JSON literal null.
                _linhas.Clear();
                Nome = nome;
                Titulo = titulo;
                Erro = null;
                Resultado = "null";
                Cancelada = false;
                Progresso = -1;
                Inicio = DateTime.Now;
                Fim = DateTime.MinValue;
                Rodando = true;
            }

            // An exception from trabalho becomes Erro and an "ERRO:" line. finally always clears
            // Rodando, so a failed job never blocks the next one.
            _thread = new Thread(delegate()
            {
                try
                {
                    trabalho();
                }
                catch (Exception ex)
                {
                    Erro = ex.Message;
                    Log("ERRO: " + ex.Message);
                }
                finally
                {
                    Fim = DateTime.Now;
                    Rodando = false;
                    _proc = null;
                }
            });
            _thread.IsBackground = true;
            _thread.Start();
            return null;
        }

        /// <summary>
        /// Ignores null. Keeps only the latest 600 lines: the 601st addition drops the oldest.
        /// </summary>
        public static void Log(string linha)
        {
            if (linha == null)
            {
                return;
            }
            lock (_trava)
            {
                _linhas.Add(linha);
                if (_linhas.Count > 600)
                {
                    _linhas.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Only a process started through Executar is killed. Other work stops only where it reads
        /// Cancelada. The line is logged even when nothing is running, and a process that exits
        /// between the check and Kill throws into the empty catch.
        /// </summary>
        public static void Cancelar()
        {
            Cancelada = true;
            Log("--- cancelado por você ---");
            try
            {
                Process p = _proc;
                if (p != null && !p.HasExited)
                {
                    p.Kill();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lines are copied under the lock; the other fields are read without it. segundos measures
        /// to the current time while running, otherwise to Fim, and is rounded: Inicio 10:00:00
        /// with Fim 10:00:07.6 gives 8. When Nome is null, inicio and segundos are null. Resultado
        /// is embedded raw.
        /// </summary>
        public static string EstadoJson()
        {
            List<string> arr = new List<string>();
            lock (_trava)
            {
                foreach (string s in _linhas)
                {
                    arr.Add(J.Str(s));
                }
            }
            return J.Obj(
                J.PS("nome", Nome),
                J.PS("titulo", Titulo),
                J.PB("rodando", Rodando),
                J.PB("cancelada", Cancelada),
                J.PN("progresso", Progresso),
                J.PS("erro", Erro),
                J.PS("inicio", Nome == null ? null : Inicio.ToString("o")),
                J.PN("segundos", Nome == null ? (double?)null : Math.Round((((Rodando ? DateTime.Now : Fim) - Inicio).TotalSeconds))),
                J.P("resultado", Resultado == null || Resultado.Length == 0 ? "null" : Resultado),
                J.P("linhas", J.Arr(arr)));
        }

        // Roda um comando em linha (diskpart, bcdedit, dism...) e junta a saida.
        public static int Executar(string exe, string args, bool ocultarErros)
        {
            // Returns the exit code, or -1 if the program could not be started. Both output
            // streams are decoded with the OEM code page. Blank lines are skipped, and standard
            // error is dropped entirely when ocultarErros is set.
            Log("> " + exe + " " + args);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.GetEncoding(GetOemCP());
                psi.StandardErrorEncoding = psi.StandardOutputEncoding;

                using (Process p = new Process())
                {
                    p.StartInfo = psi;
                    // The output events fire on other threads, which is why Log locks.
                    p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                    {
                        if (!string.IsNullOrEmpty(e.Data) && e.Data.Trim().Length > 0) // sem linhas em branco
                        {
                            Log(e.Data.TrimEnd());
                        }
                    };
                    p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                    {
                        if (!ocultarErros && !string.IsNullOrEmpty(e.Data) && e.Data.Trim().Length > 0)
                        {
                            Log(e.Data.TrimEnd());
                        }
                    };
                    p.Start();
                    // Published only after Start, so Cancelar never sees a process that has not
                    // begun.
                    _proc = p;
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // The parameterless WaitForExit also waits for the redirected streams to
                    // finish. This lets the last output lines be logged before the exit-code line.
                    p.WaitForExit();
                    int saida = p.ExitCode;
                    _proc = null;
                    Log("(terminou com código " + saida + ")");
                    return saida;
                }
            }
            catch (Exception ex)
            {
                Log("Não foi possível executar: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Returns the current culture's OEM code page, or 850 if reading it throws.
        /// </summary>
        private static int GetOemCP()
        {
            try
            {
                // CP850 no portugues: o que diskpart / dism / bcdedit imprimem.
                return CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
            }
            catch
            {
                return 850;
            }
        }
    }
}
