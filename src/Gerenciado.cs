using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MonitorPC
{
    // Instalação gerenciada: copia o executável para a pasta de instalação, cria a pasta de dados,
    // registra o guardião no logon e o inicia. As pastas podem vir das variáveis de ambiente
    // MONITORPC_INSTALACAO e MONITORPC_DADOS.
    internal static class Gerenciado
    {
        private static string PastaInstalacao
        {
            get
            {
                return Environment.GetEnvironmentVariable("MONITORPC_INSTALACAO") ??
                    Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"), "MonitorPC" + Program.Sufixo);
            }
        }

        public static string ExeInstalado { get { return Path.Combine(PastaInstalacao, "MonitorPC.exe"); } }

        public static string PastaDadosGerenciada
        {
            get
            {
                return Environment.GetEnvironmentVariable("MONITORPC_DADOS") ??
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MonitorPC" + Program.Sufixo);
            }
        }

        // Guardião e agente que ele iniciou, um PID por linha.
        internal static string ArqPids { get { return Path.Combine(PastaDadosGerenciada, "guardiao.pid"); } }

        private static void Avisar(bool silencioso, string texto, MessageBoxIcon icone)
        {
            if (!silencioso) MessageBox.Show(texto, Program.Nome, MessageBoxButtons.OK, icone);
        }

        public static void Instalar(bool silencioso)
        {
            try
            {
                string origem = Application.ExecutablePath;
                // Uma instalação anterior em execução seguraria os arquivos.
                Parar();
                Directory.CreateDirectory(PastaInstalacao);
                if (!string.Equals(Path.GetFullPath(origem), Path.GetFullPath(ExeInstalado), StringComparison.OrdinalIgnoreCase))
                {
                    // Só o executável: as bibliotecas vão dentro dele.
                    File.Copy(origem, ExeInstalado, true);
                }
                Directory.CreateDirectory(PastaDadosGerenciada);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Ferramentas.Run))
                    k.SetValue(Program.Nome, "\"" + ExeInstalado + "\" --guardiao");
                Process.Start(ExeInstalado, "--guardiao");
                Avisar(silencioso, Program.Nome + " foi instalado e já está rodando. O painel abre pelo ícone perto do relógio.", MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Avisar(silencioso, "Não foi possível instalar o " + Program.Nome + ": " + ex.Message, MessageBoxIcon.Error);
            }
        }

        public static void Desinstalar(bool silencioso)
        {
            if (!silencioso && MessageBox.Show("Remover o " + Program.Nome + " deste computador?", Program.Nome, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            bool instalado = File.Exists(ExeInstalado);
            Parar();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Ferramentas.Run, true))
                if (k != null && k.GetValue(Program.Nome) != null) k.DeleteValue(Program.Nome);
            try { if (Directory.Exists(PastaInstalacao)) Directory.Delete(PastaInstalacao, true); }
            catch
            {
                // No Windows o executável em uso não pode ser apagado: o cmd apaga logo depois que este processo sair.
                try { Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak > nul & rmdir /s /q \"" + PastaInstalacao + "\"") { CreateNoWindow = true, UseShellExecute = false }); } catch { }
            }
            Avisar(silencioso, instalado ? Program.Nome + " foi removido deste computador." : Program.Nome + " não estava instalado neste computador.", MessageBoxIcon.Information);
            // Chamado pelo ícone da bandeja: o próprio agente também sai.
            if (Program.Col != null) Environment.Exit(0);
        }

        // Encerra o guardião (antes, para ele não reabrir o agente) e o agente instalado.
        private static void Parar()
        {
            int atual = Process.GetCurrentProcess().Id;
            try
            {
                if (File.Exists(ArqPids))
                    foreach (string l in File.ReadAllLines(ArqPids))
                    {
                        int pid;
                        if (int.TryParse(l.Trim(), out pid) && pid != atual)
                            try { Process p = Process.GetProcessById(pid); p.Kill(); p.WaitForExit(5000); } catch { }
                    }
                File.Delete(ArqPids);
            }
            catch { }
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeInstalado)))
                try { if (p.Id != atual) { p.Kill(); p.WaitForExit(5000); } } catch { }
        }
    }
}
