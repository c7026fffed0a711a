using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Orquesta.BusinessLogic;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;


namespace Orquesta.Hub
{
    /// <summary>
    /// Hub that keeps, for each live connection, the monitors it polls and notifies. All state is
    /// static because SignalR creates a new hub instance per call, so instance fields would not
    /// outlive one invocation.
    /// </summary>
    public class SubscriptionsHub : Microsoft.AspNetCore.SignalR.Hub
    {
        private static readonly object concurrentLock = new object();

        private IServiceScopeFactory _scopeFactory;

        /// <summary>
        /// Keyed "connectionId|idUsuario|monitor|cacheToken"; several entries may share one
        /// connection, one per monitor group it subscribed to.
        /// </summary>
        private   static ConcurrentDictionary<string, SynchronizationData> _connectionPool = new ConcurrentDictionary<string, SynchronizationData>();
        /// <summary>
        /// Keyed "monitor|idUsuario|cacheToken|idPrimitiva", so one monitor group for one user and
        /// token can hold many primitives.
        /// </summary>
        private   static ConcurrentDictionary<string, Monitor> _monitores = new ConcurrentDictionary<string, Monitor>();
        /// <summary>
        /// Holds clones of monitors whose last subscriber disconnected, so a later Subscribe for
        /// the same group, user and token can restore them with their last response.
        /// </summary>
        private   static ConcurrentDictionary<string, Monitor> _monitores_desconectados = new ConcurrentDictionary<string, Monitor>();
        private IHubContext<SubscriptionsHub> _hubContext;
        private ICache _cache { get; set; }
    public SubscriptionsHub(IServiceScopeFactory scopeFactory, Orquesta.BusinessLogic.ICache cache)
        {
            _scopeFactory = scopeFactory;
            // The scope is disposed when the constructor ends; only the hub context taken from it
            // is kept.
            using var scope = _scopeFactory.CreateScope();
            var serviceProvider = scope.ServiceProvider;
            _hubContext = serviceProvider.GetRequiredService<IHubContext<SubscriptionsHub>>();
    _cache = cache;
        }




        /// <summary>
        ///  crea suscripcion de un monitor.
        ///    Argumentos
        ///        string monitor : este corresponde a lo que el front quiera en su forma de agrupar los monitores, y que corresponde a su front concreto (ej: "B3|2|Movimientos")
        ///   los combina para que cada parte tenga un identificador unico de "cual monitor" "para cual usuario" "para cual instancia de backend"(token)
        ///  luego se procesara el cache de la respuesta para verificar si la misma ha variado (y en ese caso se notificara.
        /// </summary>
        /// <param name="monitor"></param>
        public void Subscribe(string monitor)
        {          
           
            // Throws if the user has no UserData claim or its value is not an integer, so an
            // unauthenticated call fails here.
            int idUsuario = Convert.ToInt32(Context.User.Claims.FirstOrDefault(x => x.Type == ClaimTypes.UserData).Value);
            string cacheToken = Context.User.Claims.FirstOrDefault(x => x.Type == "cacheToken").Value;
         

            // Including the connection id lets the same user subscribe the same group from several
            // connections without colliding.
            string id = $"{Context.ConnectionId}|{idUsuario}|{monitor}|{cacheToken}";
            Console.WriteLine($"Hub: subscripcion key {id} cantidad en pool {_connectionPool.Count}");
            if (!_connectionPool.ContainsKey(id))
            {

                Console.WriteLine($"Hub: usuario {idUsuario} subscripto con el monitor {monitor} cantidad en pool {_connectionPool.Count }");
                // orden is the pool size before this add; concurrent adds may give two entries the
                // same orden.
                _connectionPool.TryAdd(id, new SynchronizationData(){ idUsuario = idUsuario, monitor = monitor, cacheToken=cacheToken, orden= _connectionPool.Count});

                //
                // en el caso que no exista el monitor hay que agregarlo para tenerlo en control
                //
                if (_monitores.Any(m => { if (m.Value.monitor.Equals(monitor) ) if (m.Value.idUsuario.Equals(idUsuario))   return m.Value.cacheToken.Equals(cacheToken) ; return false; } ))
                { 
                  
                } 
                else
                {
                
                        var connections = _monitores_desconectados.Where(m => { if (m.Value.monitor.Equals(monitor)) if (m.Value.idUsuario.Equals(idUsuario)) return m.Value.cacheToken.Equals(cacheToken) ; return false; });

                        List<string> keysMonitores = new List<string>();

                        foreach (var c in connections)
                        {
                            keysMonitores.Add(c.Key);
                            // AddMonitor rebuilds the key from the same fields, so the restored
                            // monitor gets the key it had before disconnecting.
                            AddMonitor(c.Value.cacheToken,  c.Value.idUsuario, c.Value.monitor, c.Value.idPrimitiva, c.Value.metodo, c.Value.url, c.Value.body, c.Value.expiracionMilisegundos, c.Value.response,c.Value.frecuenciaMilisegundos);
                        }

                        // Keys are collected first and removed afterwards, so the dictionary is
                        // not changed while the query over it is being enumerated.
                        foreach(var k in keysMonitores)
                        {
                            _monitores_desconectados.TryRemove(k, out _);

                        }
                }
            }

        }


        /// <summary>
        ///   esta funcion desubscribe del hub a la conexion.
        ///   argumentos:
        ///       monitor: el string que el front haya usado identificar su grupo de monitores
        /// </summary>
        /// <param name="monitor"></param>
        public void Unsubscribe(string monitor)
        {
           
            int idUsuario = Convert.ToInt32(Context.User.Claims.FirstOrDefault(x => x.Type == ClaimTypes.UserData).Value);
            string cacheToken = Context.User.Claims.FirstOrDefault(x => x.Type == "cacheToken").Value;
          

            Console.WriteLine($"Hub: usuario {idUsuario} desubscripto del monitor {monitor}");
            string id = $"{Context.ConnectionId}|{idUsuario}|{monitor}|{cacheToken}";
            // 
            // borra el monitor vinculado a esta conexion
            //
            List<string> keysmonitores = new List<string>();
            // An unknown id, such as a repeated Unsubscribe, does nothing.
            if (_connectionPool.ContainsKey(id))
            {
                var connection = _connectionPool[id];
                foreach (var mon in _monitores)
                {
                    if (mon.Value.monitor.Equals(connection.monitor))
                        if (mon.Value.idUsuario.Equals(connection.idUsuario))
                            if (mon.Value.cacheToken.Equals(connection.cacheToken))
                            {
                                keysmonitores.Add(mon.Key);

                            }
                }
                // quita la conexion del pool para que no siga notificandose
                _connectionPool.TryRemove(id, out _);
                foreach (var key in keysmonitores)
                {
                    lock (concurrentLock)
                    {
                        if (!_monitores.TryGetValue(key, out Monitor monitorData))
                            continue;
                        //
                        // chequea si es el monitor "raiz" de la cadena
                        //  si  es asi la quita de la lista el monitor, si borra el monitor siguiente en la cadena, se romperia la cadena
                        if (string.IsNullOrEmpty(_monitores[key].monitorExistente))
                        {
                            Console.WriteLine($"Hub: monitor raiz borrado, restaurando cadena");
                            var childs = _monitores.Where(m => m.Value.monitorExistente.Equals(key)).ToList();
                            int i = 0;
                            string newKey = "";
                            foreach (var child in childs)
                            {
                                if (i == 0)
                                {
                                    _monitores[child.Key].monitorExistente = "";
                                    newKey = child.Key;
                                }
                                else
                                {
                                    _monitores[child.Key].monitorExistente = newKey;

                                }
                                i++;
                            }
                            if (childs.Count > 0)
                                Console.WriteLine($"Hub: nuevo monitor raiz newkey=#{newKey}# monitor=#{_monitores[newKey].monitorExistente}#");
                        }



                        //
                        // no hay mas usuarios subscriptos del monitor deberia borrarse
                        // 
                        if (!_connectionPool.Any(c =>
                        {
                            if (c.Value.monitor.Equals(monitorData.monitor))
                                if (c.Value.idUsuario.Equals(monitorData.idUsuario))
                                    return c.Value.cacheToken.Equals(monitorData.cacheToken);
                            return false;
                        }))
                        {
                            _monitores.TryRemove(key, out _);
                        }
                    }
                }
            }
        }
        public static ConcurrentDictionary<string, SynchronizationData> ConnectionPool { get => _connectionPool; }
        public static ConcurrentDictionary<string, Monitor> Monitores { get => _monitores; }
        public static ConcurrentDictionary<string, Monitor> MonitoresDesconectados { get => _monitores_desconectados; }
        /// <summary>
        ///   agrega el monitor en la lista de monitores a escuchar(no lo subscribe, el subscribe lo hace el front indicando nombre de grupo
        /// que el decida, o en el caso de el "override" es forzado que se use esta nube de monitores
        /// </summary>
        /// <param name="cacheToken"></param>
        /// <param name="idUsuario"></param>
        /// <param name="monitor"></param>
        /// <param name="idPrimitiva"></param>
        /// <param name="metodo"></param>
        /// <param name="url"></param>
        /// <param name="body"></param>
        /// <param name="expiracionMilisegundos"></param>
        /// <param name="response"></param>
        /// <param name="frecuenciaMilisegundos"></param>
        public static void AddMonitor(string cacheToken, int idUsuario, string monitor, int idPrimitiva, string metodo, string url, string body, int expiracionMilisegundos, string response, int frecuenciaMilisegundos)
        {
            // Adding an existing key does nothing, so the stored response and lastChecked are kept
            // on repeated calls.
            var id = $"{monitor}|{idUsuario}|{cacheToken}|{idPrimitiva}";
            if ( ! _monitores.ContainsKey(id))
            {
                lock (concurrentLock)
                {
                    string bodyKey = body;
                    // bodyKey is the body with header.transactionId and body.bearer removed, so
                    // two requests that differ only in those values get the same key.
                    if (!string.IsNullOrEmpty(body))
                    {
                        bodyKey = stripTag(bodyKey, "header", "transactionId");
                        bodyKey = stripTag(bodyKey, "body", "bearer");
                    }
                    Console.WriteLine($"Hub: agregando monitor url={url} metodo={metodo} bodyKey={bodyKey}");
                    _monitores.TryAdd(id, new Monitor()
                    {
                        cacheToken = cacheToken,
                        idPrimitiva = idPrimitiva,
                        idUsuario = idUsuario,
                        monitor = monitor,
                        metodo = metodo,
                        url = url,
                        body = body,
                        bodyKey = bodyKey,
                        expiracionMilisegundos = expiracionMilisegundos,
                        frecuenciaMilisegundos = frecuenciaMilisegundos,
                        response = response,
                        monitorExistente = "",
                        lastChecked = null
                    });
                }
            }
        }
        /// <summary>
        /// Polls every monitor of the client's group that is due and sends "response" to the
        /// client's connection when a response differs from the stored one.
        /// </summary>
        public static void ExecuteMonitorPadres(IHubContext<SubscriptionsHub> hubContext, KeyValuePair<string, SynchronizationData> client)
        {

            // busca los monitores
            //  por usuario y token de la instancia
            //  si es el monitor padre se ejecuta!
            //   si es monitor hijo se prueba si el padre ha cambiado el response
            //          y en ese caso se refleja y se vuelve a ejecutar el hijo!  (con que torturarse mas?
            //   si por alguna razon el padre tuviese muchos hijos, y se enviara notificacion todos los hijos deben ejecutarse

            string[] parts = client.Key.Split('|');
            var idUsuario = client.Value.idUsuario;
            var monitor = client.Value.monitor;
            var cacheToken = client.Value.cacheToken;
            // A monitor is due when it was never checked or at least frecuenciaMilisegundos have
            // passed. Example: frequency 5000 and last check 3 s ago, so it is skipped this round.
            var monitors = _monitores.Where(m => { return m.Value.idUsuario.Equals(idUsuario) && m.Value.monitor.Equals(monitor) && m.Value.cacheToken.Equals(cacheToken) && (m.Value.lastChecked == null || (m.Value.lastChecked != null && (DateTime.Now - m.Value.lastChecked.Value).TotalMilliseconds>= m.Value.frecuenciaMilisegundos) ); }).ToList();

            foreach (var mon in monitors)
            {
                // chequea el response del server y actualiza el monitor si hay una modificacion.
                // notifica al cliente que hay una modificacion
                
                switch (mon.Value.metodo)
                {
                    case "GET":
                        HttpRequestMessage request;

                        // URLs with a scheme go to the external endpoint; anything else is treated
                        // as a path on the gateway.
                        if (mon.Value.url.StartsWith("http:") || mon.Value.url.StartsWith("https"))
                        {
                            request = Orquesta.Classes.KrakenD.NewRequestExternal(HttpMethod.Get, mon.Value.url); 
                        }
                        else
                        { 
                            request = Orquesta.Classes.KrakenD.NewRequest(HttpMethod.Get, mon.Value.url);
                        }
                         

                        try
                        {
                            // Blocks on the send with the monitor's expiration as timeout; any
                            // failure is swallowed and lastChecked stays unset, so the monitor is
                            // retried on the next pass.
                            string responsex = Orquesta.Classes.KrakenD.SendSync(request, mon.Value.expiracionMilisegundos).Result;

                            // The first poll compares against the response given at AddMonitor; if
                            // that differs, the client is notified at once.
                            if (!responsex.Equals(_monitores[mon.Key].response))
                            {
                                Console.WriteLine("HubS: original " + _monitores[mon.Key].response);
                                Console.WriteLine("HubS: nuevo " + responsex);
                                _monitores[mon.Key].response = responsex;
                                var resp = new
                                {
                                    monitor = mon.Value.monitor
                                };
                                Console.WriteLine("HubS: señalizando con consulta al cliente " + parts[1] + " token " + parts[3]);

                                // Only the monitor group name is sent; the client is expected to
                                // query again for the data.
                                hubContext.Clients.Client(parts[0]).SendAsync("response", resp);
                            }
                            _monitores[mon.Key].lastChecked = DateTime.Now;
                        }
                        catch (Exception )
                        {

                        }

                        break;
                    default:
                        // An unrecognized method falls back to POST.
                        HttpMethod method = HttpMethod.Post;
                        switch (mon.Value.metodo)
                        {
                            case "POST":
                                method = HttpMethod.Post;
                                break;
                            case "PUT":
                                method = HttpMethod.Put;

                                break;
                            case "DELETE":
                                method = HttpMethod.Delete;

                                break;
                        }
                        HttpRequestMessage requestx;

                        if (mon.Value.url.StartsWith("http:") || mon.Value.url.StartsWith("https:"))
                        {
                            requestx = Orquesta.Classes.KrakenD.NewRequestExternal(method, mon.Value.url, mon.Value.body);
                        }
                        else
                        {
                            requestx = Orquesta.Classes.KrakenD.NewRequest(method, mon.Value.url, mon.Value.body);
                        }
                        try
                        {
                            string responsex = Orquesta.Classes.KrakenD.SendSync(requestx, mon.Value.expiracionMilisegundos).Result;

                            if (!responsex.Equals(_monitores[mon.Key].response))
                            {
                                Console.WriteLine("HubS: original " + _monitores[mon.Key].response);
                                Console.WriteLine("HubS: nuevo " + responsex);
                                _monitores[mon.Key].response = responsex;
                                var resp = new
                                {
                                    monitor = mon.Value.monitor
                                };
                                Console.WriteLine("HubS: señalizando con consulta al cliente " + parts[1] + " token " + parts[3]);

                                hubContext.Clients.Client(parts[0]).SendAsync("response", resp);
                            }
                            _monitores[mon.Key].lastChecked = DateTime.Now;
                        }
                        catch (Exception )
                        {

                        }
                        break;
                }
            }
        }
    public override async Task OnConnectedAsync()
        {
            Console.WriteLine("HUB: conectado " + Context.ConnectionId);
            await base.OnConnectedAsync();
        }
        /// <summary>
        ///  se ejecuta cuando el cliente se desconecta (le falta la red ej: cambio de celular)
        ///  se usa para quitar el cliente del pool y dejar de notificarle los cambios.
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        public override async Task OnDisconnectedAsync(Exception exception)
        {
            Console.WriteLine("HUB: desconectado " + Context.ConnectionId);
            // Prefix match on the connection id picks every group this connection subscribed.
            var conns = _connectionPool.Where(m => m.Key.StartsWith(Context.ConnectionId)).ToList();
            List<string> keysmonitores = new List<string>();
            // Throws when the cacheToken claim is missing, before any cleanup is done.
            string cacheToken = Context.User.Claims.FirstOrDefault(x => x.Type == "cacheToken").Value;

            foreach (var conn in conns)
            {
                foreach (var mon in _monitores)
                {
                    if (mon.Value.monitor.Equals(conn.Value.monitor))
                        if (mon.Value.idUsuario.Equals(conn.Value.idUsuario))
                            if (mon.Value.cacheToken.Equals(conn.Value.cacheToken))
                            {
                                keysmonitores.Add(mon.Key);

                                Console.WriteLine($"Hub: monitor borrado {conn.Value.monitor} del usuario {conn.Value.idUsuario}");
                            }
                }
                // quita la conexion del pool para que no siga notificandose
                _connectionPool.TryRemove(conn.Key, out _);

            }
            foreach (var key in keysmonitores)
            {
                lock (concurrentLock)
                {
                    if (!_monitores.TryGetValue(key, out Monitor monitorData))
                        continue;
                    //
                    // chequea si es el monitor "raiz" de la cadena
                    //  si  es asi la quita de la lista el monitor, si borra el monitor siguiente en la cadena, se romperia la cadena
                    if (string.IsNullOrEmpty(_monitores[key].monitorExistente))
                    {
                        Console.WriteLine($"Hub: se borrará monitor raiz, restaurando cadena" );
                        var childs = _monitores.Where(m => m.Value.monitorExistente.Equals(key)).ToList();
                        int i = 0;
                        string newKey="";
                        foreach (var child in childs)
                        {
                            if (i == 0)
                            {
                                _monitores[child.Key].monitorExistente = "";
                                newKey = child.Key;
                            }
                            else
                            {
                                _monitores[child.Key].monitorExistente = newKey;

                            }
                            i++;
                        }
                        if (childs.Count > 0)
                            Console.WriteLine("Hub: nuevo monitor raiz " + newKey);

                    }
                    //
                    // no hay mas usuarios subscriptos del monitor deberia borrarse
                    // 
                    if (!_connectionPool.Any(c =>
                    {
                        if (c.Value.monitor.Equals(monitorData.monitor))
                            if (c.Value.idUsuario.Equals(monitorData.idUsuario))
                                return c.Value.cacheToken.Equals(monitorData.cacheToken);
                        return false;
                    }))
                    {
                        Console.WriteLine("Hub: removiendo monitor " + key);
                        // A clone is stored so that later changes through the live dictionary do
                        // not reach the saved copy.
                        _monitores_desconectados.TryAdd(key, (Monitor) _monitores[key].Clone());
                        _monitores.TryRemove(key, out _);
                    }
                    //
                    // hay que guardar la lista de monitores por si hubiera un reconnnect, en ese caso deberia recrear los monitores.
                    //
                }
            }





            await base.OnDisconnectedAsync(exception);
        }


        //
        // limpia el response de un json , dibuja el json y lo convierte en una clave.
        // usado para mantener integros los json del monitoreo padre-hijo en changeSet
        private static string stripTag(string json, string section,string tag)
        {
            
            dynamic parsedJson = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(json, new Newtonsoft.Json.Converters.ExpandoObjectConverter());
            var obj = (System.Collections.Generic.IDictionary<string, object>)parsedJson;
            if (!string.IsNullOrEmpty(section))
            {
                // section inexistente se puede pasar en un monitor, para seguir de forma uniforme y kick sin problemas de logica
                    // hay secciones y no existen datos, quizas generen error pero no complota al kick
                try { 
                    System.Collections.Generic.IDictionary<string, object> objData = (System.Collections.Generic.IDictionary<string, object>)obj[section];
                    objData.Remove(tag);
                }
                catch
                {

                }
            }
            else
            {
                obj.Remove(tag);

            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(parsedJson);
        }
    }


        /// <summary>
        /// One subscription entry stored in the connection pool.
        /// </summary>
        public class SynchronizationData
    {
        public int idUsuario { get; set; }
        public int orden { get; set; }
        public string monitor { get; set; }
        public string cacheToken { get; set; }
    }
}
