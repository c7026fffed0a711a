namespace Orquesta.Classes
{
    /// <summary>
    /// An operation as the gateway's flow/miniplan/NAME answers it: nodes joined by connections.
    /// </summary>
    public class Miniplan
    {
        public int idOperacion { get; set; }
        public int idProducto { get; set; }
        public List<NodeMiniplan> nodos { get; set; } = new List<NodeMiniplan>();
    }

    /// <summary>
    /// A node: INICIO, PRIMITIVA, UI, PROCESO, ITERACION, INTERRUMPIR_ITERACION or FIN_ITERACION.
    /// </summary>
    public class NodeMiniplan
    {
        public string id { get; set; }
        public string nombre { get; set; }
        public string tipoNodoFuncional { get; set; }
        public int transitorio { get; set; }
        public string nombreTemplate { get; set; }
        public string script { get; set; }
        public string campoIteracion { get; set; }
        public PrimitivaMiniplan primitiva { get; set; }
        public List<ConexionMiniplan> conexiones { get; set; } = new List<ConexionMiniplan>();
        public List<TransformadorMiniplan> parametros { get; set; } = new List<TransformadorMiniplan>();
    }

    /// <summary>
    /// The request of a PRIMITIVA node: GET, POST, PUT, DELETE or SCRIPT.
    /// </summary>
    public class PrimitivaMiniplan
    {
        public int idPrimitiva { get; set; }
        public string metodo { get; set; }
        public string url { get; set; }
        public string templateBodyJson { get; set; }
        public string accionPrimitivaDO { get; set; }
        public string accionPrimitivaUNDO { get; set; }
        public string condicionRespuesta { get; set; }
        public int reintentos { get; set; }
        public int? tiempoEsperaReintentos { get; set; }
        public string monitor { get; set; }
        public int tiempoEsperaMilisegundos { get; set; }
        public int frecuenciaMilisegundos { get; set; }
    }

    /// <summary>
    /// DIRECTA, ERROR, or conditional when it has a condicion.
    /// </summary>
    public class ConexionMiniplan
    {
        public string tipoConexion { get; set; }
        public string target { get; set; }
        public TransformadorMiniplanConexion condicion { get; set; }
    }

    public class TransformadorMiniplanConexion
    {
        public string tipoTransformacion { get; set; }
        public string tipoDatoPrimitivo { get; set; }
        public string formula { get; set; }
        public string valorOrigen { get; set; }
        public string valorDestino { get; set; }
    }

    /// <summary>
    /// A parameter of a node: an INPUT of a primitive, or a field of a screen's template data.
    /// </summary>
    public class TransformadorMiniplan : TransformadorMiniplanConexion
    {
        public string nombre { get; set; }
        public string padre { get; set; }
        public string tipoParametro { get; set; }
    }
}
