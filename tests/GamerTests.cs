using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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
            const string planos = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
            using (var k = Registry.LocalMachine.CreateSubKey(planos)) k.SetValue("ActivePowerScheme", "381b");
            foreach (string plano in new[] { "381b", Gamer.PlanoAltoDesempenho }) Registry.LocalMachine.CreateSubKey(planos + "\\" + plano).Dispose();

            // Quem usa impressora não vê o Spooler; o Fax desativado também não aparece.
            var itens = ((object[])Apoio.Ferramenta("acao=gamer_analisar&perfil=leve&usa=impressora")["resultado"]["itens"]).Cast<dynamic>().ToList();
            Assert.Equal(new[] { "svc:bthserv", "svc:DiagTrack", "energia" }, itens.Select(i => (string)i["id"]));
            Assert.Equal(new[] { false, true, true }, itens.Select(i => (bool)i["sugerido"]));
            Assert.True(itens.Any(i => i["id"] == "svc:bthserv" && i["sugerido"] == false && i["marcado"] == false));

            // O OneDrive aberto em dois processos (uma cópia do sleep com esse nome).
            string onedrive = Path.Combine(Apoio.NovaPasta(), "OneDrive");
            File.Copy("/bin/sleep", onedrive);
            Process.Start(onedrive, "30"); Process.Start(onedrive, "30");
            // Fora do catálogo não se mexe; o Dropbox não está aberto; cada item é anotado uma vez.
            var e = Apoio.Ferramenta("acao=gamer_aplicar&ids=svc:DiagTrack,svc:Spooler,proc:OneDrive,proc:Dropbox,svc:NaoExiste,proc:Outro,energia");
            Assert.Contains("net stop DiagTrack /y", Apoio.Linhas(e));
            Assert.DoesNotContain("NaoExiste", Apoio.Linhas(e));
            Assert.Contains("powercfg /setactive " + Gamer.PlanoAltoDesempenho, Apoio.Linhas(e));
            string[] backup = { "svc\tDiagTrack", "svc\tSpooler", "proc\tOneDrive\t" + onedrive, "energia\t381b" };
            Assert.Equal(backup, File.ReadAllLines(Gamer.ArqBackup));
            Assert.Equal(4, e["resultado"]["aplicados"]);
            Assert.Equal(2, Regex.Matches(Apoio.Linhas(e), "Fechado: OneDrive").Count);
            // Aplicar de novo com o modo ligado: o "net stop" falha no que já parou e nada é anotado.
            Assert.Equal(0, Apoio.Ferramenta("acao=gamer_aplicar&ids=svc:DiagTrack,proc:OneDrive,energia")["resultado"]["aplicados"]);
            Assert.Equal(backup, File.ReadAllLines(Gamer.ArqBackup));
            Program.Col = new Coletor();
            Program.Col.Atualizar();
            Assert.Equal(true, Apoio.Json(Apoio.Get("/api/sensores"))["modoGamerAtivo"]);

            e = Apoio.Ferramenta("acao=gamer_reverter");
            Assert.Single(Regex.Matches(Apoio.Linhas(e), "net start DiagTrack"));
            Assert.Single(Regex.Matches(Apoio.Linhas(e), "Reaberto: OneDrive"));
            Assert.Contains("powercfg /setactive 381b", Apoio.Linhas(e));
            Assert.Equal(4, e["resultado"]["revertidos"]);
            Assert.Equal("381b", Ferramentas.PlanoAtivo());
            Assert.False(File.Exists(Gamer.ArqBackup));
            Program.Col.Atualizar();
            Assert.Equal(false, Apoio.Json(Apoio.Get("/api/sensores"))["modoGamerAtivo"]);

            Assert.Equal("Nada para reverter.", Apoio.Ferramenta("acao=gamer_reverter")["resultado"]["resumo"]);
        }
    }
}
