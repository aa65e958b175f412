using System;
using System.Collections.Generic;
using System.Threading;

namespace MonitorPC
{
    // Teste de estresse: carga real (threads ocupadas na CPU, memória alocada e percorrida na RAM)
    // por um tempo fixo, parando sozinho no fim do tempo ou se a temperatura passar do seguro.
    internal static class Estresse
    {
        public const double LimiteCpu = 95, LimiteGpu = 90;
        private const int MaxAmostras = 900;

        private static readonly object _trava = new object();
        private static volatile bool _ativo;
        private static string _tipo, _motivo;
        private static int _segundos;
        private static volatile int _teste; // conta os testes: cada carga só segue enquanto o seu roda
        private static DateTime _inicio, _fim;
        private static double? _cpuMax, _gpuMax;
        private static long _ramBytes;
        private static readonly List<string> _amostras = new List<string>();

        public static bool Ativo { get { return _ativo; } }

        // Devolve null se iniciou, ou o motivo de não ter iniciado.
        public static string Iniciar(string tipo, int segundos, int intervaloMs)
        {
            int teste;
            lock (_trava)
            {
                if (_ativo) return "Já existe um teste de estresse em andamento. Pare o atual antes de iniciar outro.";
                if (tipo != "cpu" && tipo != "ram") return "Tipo de teste desconhecido: use cpu ou ram.";
                _tipo = tipo; _segundos = segundos; _motivo = null;
                _cpuMax = _gpuMax = null; _amostras.Clear(); _ramBytes = 0;
                _inicio = DateTime.UtcNow; _fim = _inicio.AddSeconds(segundos);
                _ativo = true;
                teste = ++_teste;
            }
            if (tipo == "cpu")
            {
                for (int i = 0; i < Environment.ProcessorCount; i++)
                    new Thread(delegate() { CargaCpu(teste, intervaloMs); }) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
            }
            else new Thread(delegate() { CargaRam(teste, intervaloMs); }) { IsBackground = true }.Start();
            return null;
        }

        public static void Parar(string motivo)
        {
            lock (_trava)
            {
                if (!_ativo) return;
                _ativo = false;
                _motivo = motivo;
                _fim = DateTime.UtcNow;
                Monitor.PulseAll(_trava); // acorda a carga de RAM que espera o intervalo
            }
        }

        // O teste desta carga ainda é o que está rodando.
        private static bool Atual(int teste) { return _ativo && teste == _teste; }

        // Continua enquanto o teste está ativo; no fim do tempo, encerra o teste.
        private static bool Continuar(int teste)
        {
            if (!Atual(teste)) return false;
            if (DateTime.UtcNow < _fim) return true;
            Parar("Teste concluído: o tempo acabou.");
            return false;
        }

        private static void CargaCpu(int teste, int intervaloMs)
        {
            double x = 1;
            while (Continuar(teste))
            {
                // Conta sem parar por intervaloMs e só então olha o tempo; parado, sai na hora.
                DateTime ate = DateTime.UtcNow.AddMilliseconds(intervaloMs);
                while (DateTime.UtcNow < ate && Atual(teste)) for (int i = 0; i < 10000; i++) x = Math.Sqrt(x * 1.0000001 + i);
            }
        }

        private static void CargaRam(int teste, int intervaloMs)
        {
            // Usa até 60% da memória livre informada pelo Windows (1 GB se não souber).
            double livreGB = Program.Col != null && Program.Col.Win.RamLivreGB.HasValue ? Program.Col.Win.RamLivreGB.Value : 1;
            long alvo = (long)(livreGB * 0.6 * 1073741824.0);
            const int bloco = 64 * 1024 * 1024;
            List<byte[]> blocos = new List<byte[]>();
            try
            {
                byte passo = 0;
                while (Continuar(teste))
                {
                    if ((long)blocos.Count * bloco + bloco <= alvo)
                    {
                        try { blocos.Add(new byte[bloco]); Interlocked.Add(ref _ramBytes, bloco); }
                        catch (OutOfMemoryException) { alvo = (long)blocos.Count * bloco; }
                    }
                    // Escreve em cada página de 4 KB para a memória ser de fato ocupada.
                    passo++;
                    foreach (byte[] b in blocos)
                    {
                        for (int i = 0; i < b.Length; i += 4096) b[i] = passo;
                        if (!Atual(teste)) break;
                    }
                    lock (_trava) if (Atual(teste)) Monitor.Wait(_trava, intervaloMs);
                }
            }
            finally { blocos.Clear(); GC.Collect(); }
        }

        // Chamado a cada segundo pelo laço de sensores: anota as temperaturas e para o teste se
        // passarem do seguro.
        public static void VerificarSeguranca(double? cpuTemp, double? gpuTemp)
        {
            if (!_ativo) return;
            lock (_trava)
            {
                if (cpuTemp.HasValue && (!_cpuMax.HasValue || cpuTemp > _cpuMax)) _cpuMax = cpuTemp;
                if (gpuTemp.HasValue && (!_gpuMax.HasValue || gpuTemp > _gpuMax)) _gpuMax = gpuTemp;
                _amostras.Add(J.Obj(J.PN("seg", Math.Round((DateTime.UtcNow - _inicio).TotalSeconds)), J.PN("cpu", cpuTemp), J.PN("gpu", gpuTemp)));
                if (_amostras.Count > MaxAmostras) _amostras.RemoveAt(0);
            }
            if (cpuTemp >= LimiteCpu) Parar("Parado por segurança: o processador chegou a " + cpuTemp.Value.ToString("0") + " °C (limite " + LimiteCpu + " °C).");
            else if (gpuTemp >= LimiteGpu) Parar("Parado por segurança: a placa de vídeo chegou a " + gpuTemp.Value.ToString("0") + " °C (limite " + LimiteGpu + " °C).");
            else Continuar(_teste);
        }

        public static string Json()
        {
            lock (_trava)
            {
                double restam = _ativo ? Math.Max(0, Math.Round((_fim - DateTime.UtcNow).TotalSeconds)) : 0;
                return J.Obj(J.PB("ativo", _ativo), J.PS("tipo", _tipo), J.PN("segundos", _tipo == null ? (double?)null : _segundos),
                    J.PN("restanteSeg", restam), J.PS("motivoParada", _motivo), J.PN("ramAlocadaMB", _ramBytes / 1048576),
                    J.PN("limiteCpu", LimiteCpu), J.PN("limiteGpu", LimiteGpu),
                    J.P("monitor", J.Obj(J.PN("cpuMax", _cpuMax), J.PN("gpuMax", _gpuMax), J.P("amostras", J.Arr(_amostras)))));
            }
        }
    }
}
