/*
 * Test helpers that isolate and drive the program. On first use, the static constructor points
 * environment variables and Program.PastaDados at fresh temporary folders; Iniciar has an empty
 * body, so calling it only makes sure that setup has run. Get calls the panel server's handler
 * in-process through Servidor.Local, with no network. Ferramenta builds on it to start a tool and
 * wait for Tarefa. Responder answers the next modal dialog from a background thread while the
 * test's own thread is blocked in that dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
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
            // Each variable gets its own new folder, so runs never share event log, registry or
            // config data.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + NovaPasta());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NovaPasta());
            Environment.SetEnvironmentVariable("SystemRoot", NovaPasta());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NovaPasta());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NovaPasta());
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", NovaPasta());
            // Only the folder is created; the file named here does not exist yet.
            Environment.SetEnvironmentVariable("MONITORPC_SERVICOS", Path.Combine(NovaPasta(), "servicos_parados.txt"));
            // stubs/bin goes first in PATH, so programs started by name are found there before any
            // system copy.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Raiz, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Program.PastaDados = NovaPasta();
        }

        public static void Iniciar() { }

        public static string NovaPasta()
        {
            // The GUID in N format (32 hex digits, no dashes) makes each folder name unique;
            // nothing here deletes these folders afterwards.
            string p = Path.Combine(Path.GetTempPath(), "monitorpc-teste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p);
            return p;
        }

        // Começa uma ferramenta pelo painel e espera ela terminar; devolve o estado da tarefa.
        public static dynamic Ferramenta(string consulta)
        {
            dynamic r = Json(Get("/api/ferramentas", consulta));
            Assert.True(r["ok"], (string)r["erro"]);
            // Waits at most 300 × 50 ms = 15 s for Tarefa.Rodando to become false; on timeout it
            // returns the current state without failing.
            for (int i = 0; i < 300 && Tarefa.Rodando; i++) System.Threading.Thread.Sleep(50);
            return Json(Tarefa.EstadoJson());
        }

        public static dynamic Json(string s) { return new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(s); }

        public static string Linhas(dynamic estado) { return string.Join("\n", ((object[])estado["linhas"]).Select(o => (string)o)); }

        public static void Arquivo(string caminho, int bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            File.WriteAllBytes(caminho, new byte[bytes]);
        }

        static IEnumerable<Control> Controles(Control pai)
        {
            foreach (Control c in pai.Controls) { yield return c; foreach (Control x in Controles(c)) yield return x; }
        }

        // Responde, como o usuário, ao próximo diálogo que abrir: sim/não, cancelar, ou o arquivo escolhido.
        public static void Responder(DialogResult resposta, string arquivo = null)
        {
            new Thread(delegate()
            {
                // Polls up to 200 × 50 ms = 10 s for a form to open, takes the newest open form as
                // the dialog, and waits 300 ms more so it finishes showing before it is touched.
                for (int i = 0; i < 200 && Application.OpenForms.Count == 0; i++) Thread.Sleep(50);
                Form f = Application.OpenForms[Application.OpenForms.Count - 1];
                Thread.Sleep(300);
                // Invoke runs the change on the dialog's UI thread, as WinForms controls require.
                f.Invoke(new Action(delegate
                {
                    if (arquivo == null) { f.DialogResult = resposta; return; }
                    // With a file name, it types into the editable combo box and clicks the button
                    // labelled Open, as a user would in a file dialog.
                    Controles(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = arquivo;
                    Controles(f).OfType<Button>().First(b => b.Text == "Open").PerformClick();
                }));
            }) { IsBackground = true }.Start();
        }

        public static string Get(string caminho, string consulta, out int status)
        {
            string tipo; byte[] saida;
            // The body is decoded as UTF-8, and the returned content type is ignored.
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
