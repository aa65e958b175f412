using System;

namespace MonitorPC
{
    // Eventos do Windows da mesma fonte e id, contados juntos.
    internal class GrupoEvento
    {
        public string Fonte, Categoria, Nivel, Log, Mensagem, Explicacao;
        public long Id;
        public int Qtd;
        public DateTime Ultimo;
    }
}
