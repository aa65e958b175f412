using System;
using System.Windows.Forms;

namespace MonitorPC
{
    // Estado da sessão de suporte remoto e a ponte para a thread da interface (diálogos).
    internal static class Remoto
    {
        private static Control _ui;

        public static volatile bool Ativo;
        public static volatile string Modo, Tecnico;

        // Chamado na thread da interface antes de Application.Run.
        public static void PrepararUI()
        {
            _ui = new Control();
            // Ler Handle cria a janela nesta thread (CreateControl não cria em controle invisível).
            IntPtr criado = _ui.Handle;
        }

        public static object RodarNaUI(Delegate d, object[] args)
        {
            if (_ui != null && _ui.InvokeRequired) return _ui.Invoke(d, args);
            return d.DynamicInvoke(args);
        }

        // O técnico pediu uma sessão. Sem a permissão prévia do usuário, ele é perguntado antes.
        // Devolve null se a sessão começou, ou o motivo da recusa.
        public static string Iniciar(string modo, string tecnico)
        {
            if (!Agente.Cfg.PermitirNaoSupervisionado)
            {
                object r = RodarNaUI(new Func<DialogResult>(delegate
                {
                    return MessageBox.Show(tecnico + " (suporte técnico) quer acessar este computador no modo \"" + modo + "\".\r\n\r\nPermitir?",
                        Program.Nome, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                }), new object[0]);
                if (!(r is DialogResult) || (DialogResult)r != DialogResult.Yes) return "O usuário recusou a sessão.";
            }
            Modo = modo; Tecnico = tecnico; Ativo = true;
            Program.Balao("Suporte remoto", tecnico + " iniciou uma sessão (" + modo + "). Para encerrar, use o ícone perto do relógio.");
            return null;
        }

        public static void Parar(string motivo)
        {
            if (!Ativo) return;
            Ativo = false;
            Modo = Tecnico = null;
            Program.Balao("Suporte remoto", motivo);
        }
    }
}
