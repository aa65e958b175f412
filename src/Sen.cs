namespace MonitorPC
{
    // Uma leitura de sensor já arredondada, pronta para o JSON.
    internal class Sen
    {
        public string Id, Hw, HwType, Type, Name, Unit, Origem;
        public double Value;
        public double? Min, Max;

        public string ToJson()
        {
            return J.Obj(J.PS("id", Id), J.PS("hw", Hw), J.PS("hwTipo", HwType), J.PS("tipo", Type), J.PS("nome", Name),
                J.PN("valor", Value), J.PN("min", Min), J.PN("max", Max), J.PS("unidade", Unit), J.PS("origem", Origem));
        }
    }
}
