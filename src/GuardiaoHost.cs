using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MonitorPC
{
    // "--guardiao": mantém o agente instalado rodando, reabrindo-o quando ele para. Sai sozinho
    // quando o executável instalado deixa de existir (desinstalação).
    internal static class GuardiaoHost
    {
        public static void Rodar()
        {
            bool primeiro;
            using (Mutex m = new Mutex(true, "Global\\MonitorPC_Guardiao" + Program.Sufixo, out primeiro))
            {
                if (!primeiro) return;
                Process agente = null;
                while (File.Exists(Gerenciado.ExeInstalado))
                {
                    if ((agente == null || agente.HasExited) && !AgenteAberto())
                    {
                        try
                        {
                            agente = Process.Start(Gerenciado.ExeInstalado, "--agente");
                            Directory.CreateDirectory(Gerenciado.PastaDadosGerenciada);
                            File.WriteAllLines(Gerenciado.ArqPids, new[] { Process.GetCurrentProcess().Id.ToString(), agente.Id.ToString() });
                        }
                        catch { agente = null; }
                    }
                    Thread.Sleep(3000);
                }
            }
        }

        // Um agente aberto fora do guardião (pelo usuário) segura o mutex do painel.
        private static bool AgenteAberto()
        {
            Mutex m;
            if (!Mutex.TryOpenExisting(Program.MUTEX, out m)) return false;
            m.Dispose();
            return true;
        }
    }
}
