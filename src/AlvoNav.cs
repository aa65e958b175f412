using System.Collections.Generic;

namespace MonitorPC
{
    // Uma categoria de dados de um perfil de navegador (ou de uma pasta de limpeza) e seus caminhos.
    internal class AlvoNav
    {
        public string Id, Navegador, Perfil, Categoria, Rotulo, Descricao;
        public List<string> Caminhos = new List<string>();
        public long Bytes;
        public int Arquivos;
    }
}
