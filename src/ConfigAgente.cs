using System;
using System.Collections.Generic;
using System.IO;

namespace MonitorPC
{
    // Configuração do suporte remoto, lida de "agente.cfg" na pasta de dados: uma linha
    // "chave=valor" para servidor, chave, token, nome, grupo, id, ativo e permitirNaoSupervisionado.
    internal class ConfigAgente
    {
        public string Servidor, Chave, Token, Nome, Grupo, Id;
        public bool Ativo, PermitirNaoSupervisionado;

        public static string Arquivo { get { return Program.CaminhoDados("agente.cfg"); } }

        public static ConfigAgente Ler()
        {
            ConfigAgente c = new ConfigAgente();
            if (!File.Exists(Arquivo)) return c;
            var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string linha in File.ReadAllLines(Arquivo))
            {
                int i = linha.IndexOf('=');
                if (i > 0 && !linha.TrimStart().StartsWith("#")) v[linha.Substring(0, i).Trim()] = linha.Substring(i + 1).Trim();
            }
            Func<string, string> s = k => v.ContainsKey(k) && v[k].Length > 0 ? v[k] : null;
            Func<string, bool> b = k => s(k) == "1" || string.Equals(s(k), "true", StringComparison.OrdinalIgnoreCase) || string.Equals(s(k), "sim", StringComparison.OrdinalIgnoreCase);
            c.Servidor = s("servidor"); c.Chave = s("chave"); c.Token = s("token");
            c.Nome = s("nome") ?? Environment.MachineName; c.Grupo = s("grupo"); c.Id = s("id") ?? Environment.MachineName;
            c.Ativo = b("ativo"); c.PermitirNaoSupervisionado = b("permitirNaoSupervisionado");
            return c;
        }

        public string Url(string caminho) { return (Servidor ?? "").TrimEnd('/') + caminho; }
    }
}
