/*
 * Tests the stress feature through the /api/stress endpoint and directly through Estresse. A CPU
 * run must load the processor and end by itself. A RAM run must stop on request without carrying
 * memory into the next run. The safety check must stop a run once the fake sensor temperatures
 * read from the MONITORPC_SENSORES file go too high.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace MonitorPC.Tests
{
    public class EstresseTests
    {
        static dynamic Stress(string consulta) { return Apoio.Json(Apoio.Get("/api/stress", consulta)); }

        static void Esperar(Func<bool> cond, int ms)
        {
            // Polls every 50 ms for up to ms milliseconds and returns silently on timeout, leaving
            // the next assertion to fail.
            for (int i = 0; i < ms / 50 && !cond(); i++) Thread.Sleep(50);
        }

        [Fact]
        public void CpuCarregaTodosOsNucleosEParaNoFimDoTempo()
        {
            var r = Stress("acao=iniciar&tipo=cpu&seg=3");
            Assert.True(r["ok"]);
            Assert.True(Estresse.Ativo);
            Assert.InRange((int)r["estado"]["restanteSeg"], 1, 3);
            // O contador de CPU do Mono mostra a carga.
            var pc = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
            // The first NextValue only primes the counter; the reading taken one second later is
            // the real load.
            pc.NextValue();
            Thread.Sleep(1000);
            Assert.True(pc.NextValue() > 70);
            Esperar(() => !Estresse.Ativo, 5000);
            Assert.False(Estresse.Ativo);
            Assert.Equal("Teste concluído: o tempo acabou.", Stress("")["estado"]["motivoParada"]);
        }

        [Fact]
        public void RamAlocaEPararNaHora()
        {
            Program.Col = null; // sem a memória livre do Windows, o alvo é 60% de 1 GB: 9 blocos de 64 MB
            Assert.True(Stress("acao=iniciar&tipo=ram&seg=60&int=50")["ok"]);
            // Reaching 128 MB (two 64 MB blocks) shows allocation is under way before the stop
            // request.
            Esperar(() => Stress("")["estado"]["ramAlocadaMB"] >= 128, 5000);
            // Um segundo teste e um tipo desconhecido são recusados.
            Assert.StartsWith("Já existe um teste", (string)Stress("acao=iniciar&tipo=cpu")["erro"]);
            var r = Stress("acao=parar");
            Assert.False(Estresse.Ativo);
            Assert.Equal("Parado por você.", r["estado"]["motivoParada"]);
            Assert.True(r["estado"]["ramAlocadaMB"] >= 128);
            // Parar e iniciar de novo na hora: a carga do teste anterior não segue no novo.
            Assert.True(Stress("acao=iniciar&tipo=ram&seg=60&int=50")["ok"]);
            Esperar(() => Stress("")["estado"]["ramAlocadaMB"] >= 576, 10000);
            Thread.Sleep(1000);
            // 576 MB is the 9 blocks of 64 MB; getting exactly that, even one second after
            // reaching it, shows the new run started from zero and stops at its target.
            Assert.Equal(576, Stress("acao=parar")["estado"]["ramAlocadaMB"]);
            Assert.Equal("Tipo de teste desconhecido: use cpu ou ram.", Stress("acao=iniciar&tipo=gpu")["erro"]);
        }

        [Fact]
        public void TemperaturaAcimaDoSeguroParaOTeste()
        {
            Apoio.Iniciar();
            string arq = Path.Combine(Apoio.NovaPasta(), "sensores.txt");
            Environment.SetEnvironmentVariable("MONITORPC_SENSORES", arq);
            // The sensor file puts the CPU at 70, the GPU core at 60 and the hot spot at 75,
            // values that still let the run continue.
            File.WriteAllText(arq, "[Cpu] CPU | /cpu/0\nTemperature | CPU Package | 70\n[GpuNvidia] GPU | /gpu/0\nTemperature | GPU Core | 60\nTemperature | GPU Hot Spot | 75\n");
            var col = new Coletor();
            col.Iniciar();
            // One ciclo mimics a monitor tick: read the fake sensors, then pass the CPU and GPU
            // temperatures to the safety check.
            Action ciclo = () => { col.Atualizar(); Estresse.VerificarSeguranca(col.UltimaCpuTemp, col.UltimaGpuTemp); };

            // Um intervalo longo não segura a carga depois da parada.
            Assert.Null(Estresse.Iniciar("cpu", 60, 15000));
            ciclo();
            Assert.True(Estresse.Ativo);
            // O ponto quente da GPU conta quando é maior que o núcleo.
            File.WriteAllText(arq, File.ReadAllText(arq).Replace("GPU Hot Spot | 75", "GPU Hot Spot | 91"));
            ciclo();
            Assert.False(Estresse.Ativo);
            Thread.Sleep(300);
            // After the stop, the process may use at most 400 ms of CPU time in one second,
            // showing the load ended despite the long interval given at start.
            TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
            Thread.Sleep(1000);
            Assert.InRange((Process.GetCurrentProcess().TotalProcessorTime - cpu).TotalMilliseconds, 0, 400);
            var m = Apoio.Json(Estresse.Json());
            Assert.StartsWith("Parado por segurança: a placa de vídeo chegou a 91", (string)m["motivoParada"]);
            Assert.Equal(70, m["monitor"]["cpuMax"]);
            // One sample per ciclo call gives two, and cpuMax is the CPU Package reading of 70.
            Assert.Equal(2, ((object[])m["monitor"]["amostras"]).Length);

            // A second run checks that the CPU alone at 95 also triggers the safety stop.
            Assert.Null(Estresse.Iniciar("cpu", 60, 100));
            File.WriteAllText(arq, "[Cpu] CPU | /cpu/0\nTemperature | CPU Package | 95\n");
            ciclo();
            Assert.StartsWith("Parado por segurança: o processador chegou a 95", (string)Apoio.Json(Estresse.Json())["motivoParada"]);
        }
    }
}
