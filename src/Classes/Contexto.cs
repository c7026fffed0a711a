namespace Orquesta.Classes
{
    /// <summary>
    /// State of one operation: the values of its nodes (contextoOutput), the data of its screens (contexto)
    /// and the screen it waits on.
    /// </summary>
    public class Contexto
    {
        public IDictionary<string, object> contexto { get; set; }
        public IDictionary<string, dynamic> contextoOutput { get; set; }
        public NodeMiniplan? nodoActual { get; set; }

        public void Clear()
        {
            contexto.Clear();
            contextoOutput.Clear();
        }
    }

    /// <summary>
    /// A done primitive to undo when the operation fails.
    /// </summary>
    public class Undo
    {
        public string accionPrimitivaUNDO { get; set; }
        public HttpMethod metodo { get; set; }
        public string transactionId { get; set; }
        public string url { get; set; }
    }
}
