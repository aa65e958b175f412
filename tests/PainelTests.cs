using System.Text;
using Xunit;

namespace MonitorPC.Tests
{
    public class PainelTests
    {
        [Fact]
        public void PaginaEHtml2canvasVemDeDentroDoExecutavel()
        {
            int status; string tipo; byte[] corpo;
            Servidor.Local("GET", "/", "", null, out status, out tipo, out corpo);
            Assert.Equal("text/html; charset=utf-8", tipo);
            string html = Encoding.UTF8.GetString(corpo);
            Assert.Contains("/api/sensores?aba=", html);
            Assert.Contains("<script src=\"/html2canvas.js\">", html);
            Servidor.Local("GET", "/html2canvas.js", "", null, out status, out tipo, out corpo);
            Assert.Equal(200, status);
            Assert.StartsWith("/*!\n * html2canvas 1.4.1", Encoding.UTF8.GetString(corpo));
        }
    }
}
