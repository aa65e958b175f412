/*
 * Sends one POST and returns the whole response body as bytes; no failure escapes as an exception:
 * it returns null with a message in erro, and an HTTP error status becomes a message carrying the
 * status code and the trimmed response text.
 */
using System;
using System.IO;
using System.Net;

namespace Comum
{
    // POST simples para o servidor de suporte: devolve o corpo da resposta, ou null e o erro.
    internal static class HttpMini
    {
        public static byte[] Post(string url, byte[] corpo, string tipo, string chave, string token, int timeoutMs, out string erro)
        {
            erro = null;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = tipo;
                // One value sets both the connection timeout and the read/write timeout of the
                // streams.
                req.Timeout = req.ReadWriteTimeout = timeoutMs;
                // Each header is sent only when its argument is not null.
                if (chave != null) req.Headers["X-Chave"] = chave;
                if (token != null) req.Headers["X-Token"] = token;
                // A null corpo throws here, and the last catch reports it through erro.
                req.ContentLength = corpo.Length;
                using (Stream s = req.GetRequestStream()) s.Write(corpo, 0, corpo.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    return Ler(resp);
            }
            catch (WebException ex)
            {
                // A WebException with a response means the server answered with an error status;
                // without one, only the exception message is returned.
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp == null) { erro = ex.Message; return null; }
                using (resp)
                {
                    string texto = System.Text.Encoding.UTF8.GetString(Ler(resp)).Trim();
                    erro = "HTTP " + (int)resp.StatusCode + (texto.Length > 0 ? ": " + texto : "");
                }
                return null;
            }
            catch (Exception ex) { erro = ex.Message; return null; }
        }

        private static byte[] Ler(HttpWebResponse resp)
        {
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
