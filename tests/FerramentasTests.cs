using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace MonitorPC.Tests
{
    public class FerramentasTests
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public FerramentasTests() { Apoio.Iniciar(); }

        static string Esc(string s) { return Uri.EscapeDataString(s); }

        [Fact]
        public void LimpezaMedeEApagaSoOQueFoiEscolhido()
        {
            string win = Environment.GetEnvironmentVariable("SystemRoot");
            Apoio.Arquivo(Path.Combine(win, "Temp", "a.tmp"), 1000);
            Apoio.Arquivo(Path.Combine(win, "Temp", "sub", "b.tmp"), 500);
            Apoio.Arquivo(Path.Combine(win, "Minidump", "x.dmp"), 300);
            var r = Apoio.Ferramenta("acao=limpeza_varrer")["resultado"];
            Assert.Equal("limpeza", r["tipo"]);
            var temp = ((object[])r["itens"]).Cast<dynamic>().First(i => i["id"] == "temp_windows");
            Assert.Equal(1500, temp["bytes"]);
            Assert.Equal(2, temp["arquivos"]);

            r = Apoio.Ferramenta("acao=limpeza_limpar&ids=temp_windows")["resultado"];
            Assert.Equal(1500, r["liberadoBytes"]);
            Assert.Equal(2, r["apagados"]);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(win, "Temp")));
            Assert.True(File.Exists(Path.Combine(win, "Minidump", "x.dmp")));
            Assert.Equal("1,5 KB", Ferramentas.Tam(1536));
        }

        [Fact]
        public void NavegadoresSaoAchadosELimpos()
        {
            string perfil = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "Google", "Chrome", "User Data", "Default");
            Apoio.Arquivo(Path.Combine(perfil, "Cache", "f1"), 4000);
            Apoio.Arquivo(Path.Combine(perfil, "History"), 100);
            var r = Apoio.Ferramenta("acao=nav_varrer")["resultado"];
            Assert.Equal("chrome", r["navegadores"][0]["id"]);
            Assert.Equal(4100, r["totalBytes"]);
            r = Apoio.Ferramenta("acao=nav_limpar&fechar=1&ids=" + Esc("chrome|Default|cache"))["resultado"];
            Assert.Equal(4000, r["liberadoBytes"]);
            Assert.True(File.Exists(Path.Combine(perfil, "History")));
        }

        [Fact]
        public void RegistroOrfaoSaiComBackup()
        {
            using (var k = Registry.LocalMachine.CreateSubKey(Run))
            {
                k.SetValue("Sumiu", "\"/nao/existe/app.exe\" /x");
                k.SetValue("Existe", "\"" + Path.Combine(Apoio.Raiz, "README.md") + "\"");
                k.SetValue("SemPasta", "rundll32.exe algo.dll,Iniciar");
            }
            using (var k = Registry.LocalMachine.CreateSubKey(Uninstall + @"\Velho"))
            {
                k.SetValue("DisplayName", "Velho"); k.SetValue("UninstallString", "/nao/existe/unins.exe");
                k.SetValue("InstallLocation", "%ProgramFiles%\\App", RegistryValueKind.ExpandString);
            }
            // A vírgula no nome não pode quebrar o id, que o painel manda numa lista separada por vírgulas.
            using (var k = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\SharedDLLs")) k.SetValue("/nao/existe/Empresa, Inc/lib.dll", 1);
            var r = Apoio.Ferramenta("acao=registro_varrer")["resultado"];
            var ids = ((object[])r["itens"]).Cast<dynamic>().Select(i => (string)i["id"]).ToList();
            // Só o que aponta para um caminho completo que não existe é órfão.
            Assert.Equal(3, ids.Count);
            Assert.Contains(ids, i => i.EndsWith("|Sumiu"));

            // Um id que não bate mais (já removido) é ignorado.
            r = Apoio.Ferramenta("acao=registro_limpar&ids=" + Esc(string.Join(",", ids) + ",valor|HKEY_LOCAL_MACHINE\\x|y"))["resultado"];
            Assert.Equal(3, r["removidas"]);
            string backup = File.ReadAllText((string)r["backup"]);
            // REG_EXPAND_SZ volta como REG_EXPAND_SZ: hex(2), UTF-16 terminado em zero.
            Assert.Contains("\"InstallLocation\"=hex(2):25,00,50,00,72,00,6f,00,67,00,72,00,61,00,6d,00,46,00,69,00,6c,00,65,00,73,00,25,00,5c,00,41,00,70,00,70,00,00,00\r\n", backup);
            Assert.Contains("\"/nao/existe/Empresa, Inc/lib.dll\"=dword:00000001", backup);
            Assert.Contains("\"Sumiu\"=\"\\\"/nao/existe/app.exe\\\" /x\"", backup);
            Assert.Contains("\"DisplayName\"=\"Velho\"", backup);
            using (var k = Registry.LocalMachine.OpenSubKey(Run)) Assert.Equal(new[] { "Existe", "SemPasta" }, k.GetValueNames().OrderBy(n => n));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Uninstall + @"\Velho"));
            Assert.Equal(0, Apoio.Ferramenta("acao=registro_limpar&ids=" + Esc(ids[0]))["resultado"]["removidas"]);
        }

        [Fact]
        public void InicializacaoDesativadaVoltaNoRestaurar()
        {
            using (var k = Registry.LocalMachine.CreateSubKey(Run)) k.SetValue("Teclado", @"%SystemRoot%\ferramenta.exe", RegistryValueKind.ExpandString);
            var itens = (object[])Apoio.Ferramenta("acao=inicio_listar")["resultado"]["itens"];
            string id = itens.Cast<dynamic>().Select(i => (string)i["id"]).First(i => i.EndsWith("|Teclado"));
            Apoio.Ferramenta("acao=inicio_desativar&id=" + Esc(id));
            using (var k = Registry.LocalMachine.OpenSubKey(Run)) Assert.Null(k.GetValue("Teclado"));
            // Desativar de novo o que já saiu é um erro da tarefa.
            Assert.NotNull(Apoio.Ferramenta("acao=inicio_desativar&id=" + Esc(id))["erro"]);
            Assert.Equal(1, Apoio.Ferramenta("acao=inicio_restaurar")["resultado"]["restaurados"]);
            // Volta como estava gravado: sem expandir e com o mesmo tipo.
            using (var k = Registry.LocalMachine.OpenSubKey(Run))
            {
                Assert.Equal(@"%SystemRoot%\ferramenta.exe", k.GetValue("Teclado", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                Assert.Equal(RegistryValueKind.ExpandString, k.GetValueKind("Teclado"));
            }
        }

        [Fact]
        public void ProgramaInstaladoEDesinstaladoPeloSeuComando()
        {
            using (var k = Registry.LocalMachine.CreateSubKey(Uninstall + @"\{AB-12}")) { k.SetValue("DisplayName", "Editor"); k.SetValue("UninstallString", "MsiExec.exe /X{AB-12}"); }
            using (var k = Registry.LocalMachine.CreateSubKey(Uninstall + @"\Oculto")) { k.SetValue("DisplayName", "Oculto"); k.SetValue("UninstallString", "x.exe"); k.SetValue("SystemComponent", 1); }
            var itens = ((object[])Apoio.Ferramenta("acao=programas")["resultado"]["itens"]).Cast<dynamic>().ToList();
            Assert.Single(itens);
            var e = Apoio.Ferramenta("acao=programa_desinstalar&id=" + Esc((string)itens[0]["id"]));
            Assert.Contains("MsiExec.exe /X{AB-12}", Apoio.Linhas(e));
            Assert.Equal(0, e["resultado"]["codigo"]);
        }

        [Theory]
        [InlineData("acao=disco_otimizar&vol=D:", "defrag D: /O /U /V")]
        [InlineData("acao=chkdsk&vol=D:&modo=fix", "chkdsk D: /f /x")]
        [InlineData("acao=chkdsk&vol=D:", "chkdsk D: /scan")]
        [InlineData("acao=sfc", "sfc /scannow")]
        [InlineData("acao=dism&modo=clean", "dism /Online /Cleanup-Image /StartComponentCleanup")]
        [InlineData("acao=rede", "netsh winsock reset")]
        [InlineData("acao=impressao", "net start spooler")]
        [InlineData("acao=reiniciar", "shutdown /r /t 60")]
        [InlineData("acao=driver_instalar", "winget install --id namazso.PawnIO")]
        public void ComandosDoWindowsRodamPelaTarefa(string consulta, string linha)
        {
            var e = Apoio.Ferramenta(consulta);
            Assert.Contains("[comando do Windows] " + linha, Apoio.Linhas(e));
            Assert.Equal(0, e["resultado"]["codigo"]);
            Assert.Equal(true, e["resultado"]["ok"]);
        }

        [Fact]
        public void PlanosDeEnergia()
        {
            const string planos = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
            using (var k = Registry.LocalMachine.CreateSubKey(planos)) k.SetValue("ActivePowerScheme", "381b");
            using (var k = Registry.LocalMachine.CreateSubKey(planos + @"\381b")) k.SetValue("FriendlyName", @"@%SystemRoot%\system32\powrprof.dll,-2,Equilibrado");
            using (var k = Registry.LocalMachine.CreateSubKey(planos + @"\8c5e")) k.SetValue("FriendlyName", @"@%SystemRoot%\system32\powrprof.dll,-4,Alto desempenho");
            var r = Apoio.Ferramenta("acao=energia")["resultado"];
            Assert.Equal("381b", r["ativo"]);
            Assert.Contains(((object[])r["planos"]).Cast<dynamic>(), p => p["nome"] == "Equilibrado" && p["ativo"]);
            // O plano escolhido passa a ser o ativo na lista que vem depois; um plano que não existe é um erro.
            var e = Apoio.Ferramenta("acao=energia&id=8c5e");
            Assert.Contains("powercfg /setactive 8c5e", Apoio.Linhas(e));
            Assert.Equal("8c5e", e["resultado"]["ativo"]);
            Assert.Contains(((object[])e["resultado"]["planos"]).Cast<dynamic>(), p => p["nome"] == "Alto desempenho" && p["ativo"]);
            e = Apoio.Ferramenta("acao=energia&id=" + Esc("8c5e,381b"));
            Assert.StartsWith("Não consegui ativar o plano", (string)e["erro"]);
            Assert.Equal("8c5e", Ferramentas.PlanoAtivo());
        }

        [Fact]
        public void UmaFerramentaPorVezCancelarEAcaoDesconhecida()
        {
            Assert.Equal("Ação desconhecida.", Apoio.Json(Apoio.Get("/api/ferramentas", "acao=xyz"))["erro"]);
            // Um "sfc" lento na frente do PATH segura a tarefa até o cancelamento.
            string lento = Path.Combine(Apoio.NovaPasta(), "bin");
            Apoio.Arquivo(Path.Combine(lento, "sfc"), 0);
            File.WriteAllText(Path.Combine(lento, "sfc"), "#!/bin/sh\nexec sleep 20\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(lento, "sfc") + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", lento + Path.PathSeparator + path);
            try
            {
                Assert.True(Apoio.Json(Apoio.Get("/api/ferramentas", "acao=sfc"))["ok"]);
                System.Threading.Thread.Sleep(500);
                var segunda = Apoio.Json(Apoio.Get("/api/ferramentas", "acao=rede"));
                Assert.False(segunda["ok"]);
                Assert.StartsWith("Já existe uma ferramenta em execução", (string)segunda["erro"]);
                Apoio.Get("/api/ferramentas", "acao=cancelar");
                for (int i = 0; i < 100 && Tarefa.Rodando; i++) System.Threading.Thread.Sleep(50);
                var e = Apoio.Json(Tarefa.EstadoJson());
                Assert.False(e["rodando"]);
                Assert.True(e["cancelada"]);
                Assert.Equal(false, e["resultado"]["ok"]);
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}
