using System;
using System.IO;
using System.Windows.Forms;
using Comum;

namespace MonitorPC
{
    internal static class Transfer
    {
        /// <summary>
        /// 50 * 1024 * 1024 = 52,428,800 bytes. A file of exactly this size is still accepted.
        /// </summary>
        public const long Limite = 50L * 1024 * 1024; // só arquivos de até 50 MB

        // pasta própria dentro da Área de Trabalho do usuário
        static string PastaRecebidos()
        {
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MonitorPC-Recebidos");
            // A failure to create the folder is ignored here; the write in Receber then reports
            // the error.
            try { Directory.CreateDirectory(pasta); } catch { }
            return pasta;
        }

        // ---- o suporte mandou um arquivo para este PC ----
        // baixa do servidor e salva na Área de Trabalho, numa pasta própria
        public static string Receber(string token, string nome)
        {
            var cfg = Agente.Cfg;
            if (String.IsNullOrEmpty(token)) return J.Obj(J.PB("ok", false), J.PS("erro", "sem token"));

            string e;
            // The token goes in the query string with an empty body. The timeout is 120000 ms,
            // which is 2 minutes.
            byte[] dados = HttpMini.Post(cfg.Url("/api/agente/arquivo?token=" + Uri.EscapeDataString(token)),
                new byte[0], "application/octet-stream", cfg.Chave, cfg.Token, 120000, out e);
            if (dados == null) return J.Obj(J.PB("ok", false), J.PS("erro", e ?? "download falhou"));

            string pasta = PastaRecebidos();
            // The name comes from the sender, so it is cleaned before being joined to the folder
            // path.
            string destino = CaminhoLivre(pasta, LimparNome(nome));
            try { File.WriteAllBytes(destino, dados); }
            catch (Exception ex) { return J.Obj(J.PB("ok", false), J.PS("erro", ex.Message)); }

            Program.Balao("Arquivo recebido", "O suporte enviou \"" + Path.GetFileName(destino) +
                "\". Foi salvo na Area de Trabalho, na pasta MonitorPC-Recebidos.");
            return J.Obj(J.PB("ok", true), J.PS("nome", Path.GetFileName(destino)), J.PN("tam", dados.Length));
        }

        // ---- o suporte pediu um arquivo deste PC ----
        // abre um seletor de arquivo, lê o arquivo escolhido (até 50 MB)
        // e manda para o servidor, que repassa ao navegador
        public static string Enviar(string token)
        {
            var cfg = Agente.Cfg;
            if (String.IsNullOrEmpty(token)) return J.Obj(J.PB("ok", false), J.PS("erro", "sem token"));
            // The dialog has to be shown on the UI thread. Cancel comes back as null, a failure as
            // the exception.
            object r = Remoto.RodarNaUI(new Func<object>(delegate
            {
                try
                {
                    OpenFileDialog sel = new OpenFileDialog();
                    sel.Title = "Escolha o arquivo para enviar ao suporte";
                    sel.CheckFileExists = true;
                    string escolhido = sel.ShowDialog() == DialogResult.OK ? sel.FileName : null;
                    sel.Dispose();
                    return escolhido;
                }
                catch (Exception ex) { return ex; }
            }), new object[0]);
            if (r is Exception) return J.Obj(J.PB("ok", false), J.PS("erro", ((Exception)r).Message));
            string caminho = r as string;
            // Cancel is flagged separately so the caller can tell it apart from a real error.
            if (String.IsNullOrEmpty(caminho)) return J.Obj(J.PB("ok", false), J.PS("erro", "cancelado"), J.PB("cancelado", true));

            byte[] dados;
            FileInfo fi;
            try
            {
                fi = new FileInfo(caminho);
                // The size is checked before reading, so an oversized file is never loaded into
                // memory.
                if (fi.Length > Limite) return J.Obj(J.PB("ok", false), J.PS("erro", "Arquivo maior que 50 MB."));
                dados = File.ReadAllBytes(caminho);
            }
            catch (Exception ex) { return J.Obj(J.PB("ok", false), J.PS("erro", ex.Message)); }

            string e;
            string url = cfg.Url("/api/agente/arquivo/subir?token=" + Uri.EscapeDataString(token) +
                "&nome=" + Uri.EscapeDataString(Path.GetFileName(caminho)));
            byte[] ok = HttpMini.Post(url, dados, "application/octet-stream", cfg.Chave, cfg.Token, 120000, out e);
            if (ok == null) return J.Obj(J.PB("ok", false), J.PS("erro", e ?? "envio falhou"));
            return J.Obj(J.PB("ok", true), J.PS("nome", Path.GetFileName(caminho)), J.PN("tam", dados.Length));
        }

        static string LimparNome(string nome)
        {
            if (String.IsNullOrEmpty(nome)) return "arquivo";
            // GetFileName drops any directory part, so a name like "..\x.txt" can only land inside
            // the received-files folder. A name that ends in a separator becomes empty and falls
            // back to "arquivo".
            nome = Path.GetFileName(nome); // nunca aceita caminho pelo nome
            foreach (char c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '_');
            return nome.Length == 0 ? "arquivo" : nome;
        }

        // se já existir "Foto.jpg", salva como "Foto (2).jpg", "Foto (3).jpg" ...
        static string CaminhoLivre(string pasta, string nome)
        {
            string destino = Path.Combine(pasta, nome);
            if (!File.Exists(destino)) return destino;
            string baseName = Path.GetFileNameWithoutExtension(nome);
            string ext = Path.GetExtension(nome);
            // Suffixes are tried from 2 to 9998. If every one is taken, the plain name is
            // returned.
            for (int i = 2; i < 9999; i++)
            {
                string t = Path.Combine(pasta, baseName + " (" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" + ext);
                if (!File.Exists(t)) return t;
            }
            return destino;
        }
    }
}
