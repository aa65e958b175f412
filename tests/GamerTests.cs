using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace MonitorPC.Tests
{
    public class GamerTests
    {
        static void Servico(string nome, int start)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + nome)) k.SetValue("Start", start);
        }

        [Fact]
        public void AnalisarAplicarEReverter()
        {
            Apoio.Iniciar();
            Servico("Spooler", 2); Servico("DiagTrack", 2); Servico("bthserv", 3); Servico("Fax", 4);
            using (var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes")) k.SetValue("ActivePowerScheme", "381b");

            // Quem usa impressora não vê o Spooler; o Fax desativado também não aparece.
            var itens = ((object[])Apoio.Ferramenta("acao=gamer_analisar&perfil=leve&usa=impressora")["resultado"]["itens"]).Cast<dynamic>().ToList();
            Assert.Equal(new[] { "svc:bthserv", "svc:DiagTrack", "energia" }, itens.Select(i => (string)i["id"]));
            Assert.Equal(new[] { false, true, true }, itens.Select(i => (bool)i["sugerido"]));
            Assert.True(itens.Any(i => i["id"] == "svc:bthserv" && i["sugerido"] == false && i["marcado"] == false));

            var e = Apoio.Ferramenta("acao=gamer_aplicar&ids=svc:DiagTrack,energia");
            Assert.Contains("net stop DiagTrack /y", Apoio.Linhas(e));
            Assert.Contains("powercfg /setactive " + Gamer.PlanoAltoDesempenho, Apoio.Linhas(e));
            Program.Col = new Coletor();
            Program.Col.Atualizar();
            Assert.Equal(true, Apoio.Json(Apoio.Get("/api/sensores"))["modoGamerAtivo"]);

            e = Apoio.Ferramenta("acao=gamer_reverter");
            Assert.Contains("net start DiagTrack", Apoio.Linhas(e));
            Assert.Contains("powercfg /setactive 381b", Apoio.Linhas(e));
            Assert.Equal(2, e["resultado"]["revertidos"]);
            Assert.False(File.Exists(Gamer.ArqBackup));
            Program.Col.Atualizar();
            Assert.Equal(false, Apoio.Json(Apoio.Get("/api/sensores"))["modoGamerAtivo"]);

            Assert.Equal("Nada para reverter.", Apoio.Ferramenta("acao=gamer_reverter")["resultado"]["resumo"]);
        }
    }
}
