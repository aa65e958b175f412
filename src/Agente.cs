using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Comum;

namespace MonitorPC
{
    // Agente do suporte remoto: informa o estado do PC ao servidor a cada poucos segundos e
    // executa os pedidos do técnico que vêm na resposta, devolvendo o resultado de cada um.
    internal static class Agente
    {
        public static ConfigAgente Cfg = new ConfigAgente();
        public static volatile string Estado = "desligado";
        public static volatile string UltimoErro;
        private const int IntervaloMs = 5000;

        public static void Iniciar()
        {
            Cfg = ConfigAgente.Ler();
            if (!Cfg.Ativo || string.IsNullOrEmpty(Cfg.Servidor)) { Estado = "desligado"; return; }
            Estado = "conectando";
            new Thread(delegate()
            {
                while (true)
                {
                    try { Ciclo(); } catch (Exception ex) { Estado = "erro"; UltimoErro = ex.Message; }
                    Thread.Sleep(IntervaloMs);
                }
            }) { IsBackground = true }.Start();
        }

        public static string Descricao()
        {
            if (Estado == "desligado") return "Suporte remoto desligado " + (System.IO.File.Exists(ConfigAgente.Arquivo) ? "em " + ConfigAgente.Arquivo : "(sem configuração em " + ConfigAgente.Arquivo + ")") + ".";
            if (Estado == "erro") return "Suporte remoto com erro ao falar com " + Cfg.Servidor + ": " + UltimoErro;
            return "Suporte remoto " + Estado + " a " + Cfg.Servidor + " como \"" + Cfg.Nome + "\".";
        }

        private static string Relatorio()
        {
            Coletor c = Program.Col;
            return J.Obj(J.PS("id", Cfg.Id), J.PS("nome", Cfg.Nome), J.PS("grupo", Cfg.Grupo), J.PS("versao", Program.Versao),
                J.PB("admin", Program.IsAdmin), J.PN("porta", Program.Port),
                J.PN("cpuTemp", c != null ? c.RCpuTemp : null), J.PN("cpuUso", c != null ? c.RCpuLoad : null),
                J.PN("ramPct", c != null ? c.RRamPct : null), J.PN("piorDisco", c != null ? (double?)c.RPiorDisco : null),
                J.P("resumo", c != null ? c.ResumoJson : "null"),
                J.P("sessao", J.Obj(J.PB("ativa", Remoto.Ativo), J.PS("modo", Remoto.Modo), J.PS("tecnico", Remoto.Tecnico))));
        }

        // Um relatório e os pedidos que vieram na resposta.
        internal static void Ciclo()
        {
            string erro;
            byte[] r = HttpMini.Post(Cfg.Url("/api/agente/relatorio"), Encoding.UTF8.GetBytes(Relatorio()), "application/json", Cfg.Chave, Cfg.Token, 15000, out erro);
            if (r == null) { Estado = "erro"; UltimoErro = erro; return; }
            Estado = "conectado"; UltimoErro = null;
            var resp = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(r));
            object lista;
            if (resp == null || !resp.TryGetValue("comandos", out lista) || !(lista is System.Collections.ICollection)) return;
            foreach (object o in (System.Collections.ICollection)lista)
            {
                var cmd = o as Dictionary<string, object>;
                if (cmd == null) continue;
                string resultado = Executar(cmd);
                HttpMini.Post(Cfg.Url("/api/agente/resultado?cmd=" + Uri.EscapeDataString(Txt(cmd, "id") ?? "")), Encoding.UTF8.GetBytes(resultado),
                    "application/json", Cfg.Chave, Cfg.Token, 15000, out erro);
            }
        }

        private static string Txt(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null;
        }

        private static string Executar(Dictionary<string, object> cmd)
        {
            switch (Txt(cmd, "tipo"))
            {
                case "sessao_iniciar":
                    {
                        string recusa = Remoto.Iniciar(Txt(cmd, "modo") ?? "ver", Txt(cmd, "tecnico") ?? "Técnico");
                        return J.Obj(J.PB("ok", recusa == null), J.PS("erro", recusa), J.PB("recusado", recusa != null));
                    }
                case "sessao_encerrar":
                    Remoto.Parar("Sessão encerrada pelo técnico.");
                    return J.Obj(J.PB("ok", true));
                case "arquivo_enviar":
                    return Transfer.Receber(Txt(cmd, "token"), Txt(cmd, "nome"));
                case "arquivo_pedir":
                    return Transfer.Enviar(Txt(cmd, "token"));
                case "elevar":
                    {
                        string erro;
                        bool ok = Program.RelancarElevado(out erro);
                        return J.Obj(J.PB("ok", ok), J.PS("erro", erro), J.PB("jaAdmin", Program.IsAdmin));
                    }
                default:
                    return J.Obj(J.PB("ok", false), J.PS("erro", "Pedido desconhecido: " + Txt(cmd, "tipo")));
            }
        }
    }
}
