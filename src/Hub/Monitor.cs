namespace Orquesta.Hub
{
    /// <summary>
    /// A primitive whose answer is polled for one monitor group of one user and cacheToken.
    /// </summary>
    public class Monitor : ICloneable
    {
        public string cacheToken { get; set; }
        public int idPrimitiva { get; set; }
        public int idUsuario { get; set; }
        public string monitor { get; set; }
        public string metodo { get; set; }
        public string url { get; set; }
        public string body { get; set; }
        public string bodyKey { get; set; }
        public int expiracionMilisegundos { get; set; }
        public int frecuenciaMilisegundos { get; set; }
        public string response { get; set; }
        public string monitorExistente { get; set; }
        public DateTime? lastChecked { get; set; }

        public object Clone() => MemberwiseClone();
    }
}
