/*
 * Runs one request of a node-graph flow (a miniplan) and returns either the payload of the screen
 * where the flow stops or an error object. ProcesarOperacion loads the variable types and the
 * miniplan from the cache, or fetches them through KrakenD. It then restores a paused context or
 * starts at the INICIO node, and hands the first node to MainLoop. MainLoop walks the nodes
 * recursively: it calls HTTP primitives, runs scripts, builds UI payloads, drives loops, and picks
 * each next node by evaluating connection conditions against contextoOutput. All steps share the
 * fields set up by ProcesarOperacion, which must run first. Afterwards the context is cached under
 * the flow token if the flow paused, or dropped; on failure the pushed undo operations are
 * replayed.
 */
using System.Dynamic;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Orquesta.Classes;
using Orquesta.Hub;
using CodingSeb.ExpressionEvaluator;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using static Orquesta.Classes.KrakenD;

namespace Orquesta.BusinessLogic
{
    /// <summary>
    /// Keeps the state of one flow run in instance fields. ProcesarOperacion sets _evaluator,
    /// _replaceParametros, _miniplan and the token fields before MainLoop or any helper reads them.
    /// </summary>
    public class OrquestaAction : IOrquestaAction
    {
        private ICache _cache;
        /// <summary>
        /// Token handed back to the caller. RemoveToken and the error path set it to null, and
        /// ProcesarOperacion then deletes the cached context instead of saving it.
        /// </summary>
        private string _token;
        /// <summary>
        /// Token as received, kept apart from _token so the cache entry stored under it can still
        /// be deleted after _token is nulled.
        /// </summary>
        private string _tokenOriginal;
        private string _operacion;
        /// <summary>
        /// The flow context is cached under token + "_" + cacheToken, and global variables under
        /// "variables_" + cacheToken.
        /// </summary>
        private string _cacheToken; // identificador único usado para almacenar el contexto del flow en cache
        /// <summary>
        /// Label of the step being run; the catch block in ProcesarOperacion puts it in front of
        /// the exception message.
        /// </summary>
        private string _nodoEjecucion;
        /// <summary>
        /// Node graph of the operation; nodes are found by matching a connection's target to a node
        /// id.
        /// </summary>
        private Miniplan _miniplan;
        /// <summary>
        /// 1800000 ms is 30 minutes. It is used as the expiry of the cached context and is written
        /// into POST bodies at the ||timeout|| marker.
        /// </summary>
        private const int _TIMEOUT = 1800000;
        /// <summary>
        /// contexto holds the UI payload built for each UI node name. contextoOutput is the
        /// variable bag the evaluator reads: outputs stored under node names plus underscore system
        /// keys. nodoActual is the node where the flow paused.
        /// </summary>
        private Contexto _contexto = new Contexto
        {
            contexto = new Dictionary<string, object>(),
            contextoOutput = new Dictionary<string, object>(),
            nodoActual = null
        };
        /// <summary>
        /// POST/PUT/DELETE calls that have an UNDO action, pushed after they succeed and replayed
        /// last-in first-out when the run fails.
        /// </summary>
        private Stack<Undo> _undoStack = new Stack<Undo>();
        /// <summary>
        /// Current item index for each iteration field name; a new entry starts at -1 so the first
        /// IniciarIteracion yields index 0.
        /// </summary>
        private IDictionary<string, int> _iteraciones = new Dictionary<string, int>();
        /// <summary>
        /// Built from the variable types; it rewrites parameter placeholders in formulas and
        /// scripts against contextoOutput before evaluation.
        /// </summary>
        private ReplaceParametros _replaceParametros;
        /// <summary>
        /// Maps a URL prefix to a context key; after an internal GET whose primitive URL starts
        /// with the prefix, the response id is copied into that key.
        /// </summary>
        private Dictionary<string, string> _ids = new Dictionary<string, string>();
        /// <summary>
        /// Created anew in each ProcesarOperacion; its Variables are pointed at contextoOutput
        /// before every evaluation so formulas see node outputs.
        /// </summary>
        ExpressionEvaluator _evaluator;

        /// <summary>
        /// Returns an ErrorResult when no miniplan is found, when the paused context has expired,
        /// or when a new flow has no INICIO node. Any exception is also turned into an ErrorResult,
        /// after undoing and clearing the cached context. Otherwise it returns a ResponseObject
        /// whose token is non-null only when the flow stopped at a UI node that has outgoing
        /// connections, so the caller must send that token back to continue.
        /// </summary>
        public async Task<object> ProcesarOperacion(ICache cache, string cacheToken, string operacion, int idUsuario, int idRol, string token, JObject data, string jwt)
        {
            // Registering WebUtility and JsonConvert lets formulas and scripts call the static
            // methods of these types by name.
            _evaluator = new ExpressionEvaluator();
            _evaluator.Types.Add(typeof(WebUtility));
            _evaluator.Types.Add(typeof(JsonConvert));

            try
            {
                _operacion = operacion;
                _cache = cache;
                _token = token;
                _tokenOriginal = token;
                _cacheToken = cacheToken;

                // The variable types sit under one fixed cache key shared by all operations, so
                // they are fetched only when that entry is missing.
                var tv = (TiposVariables)_cache.Get("__tv_tiposVariables");
                if (tv == null)
                {
                    var request = KrakenD.NewRequest(HttpMethod.Get, "tiposVariables");
                    tv = JsonConvert.DeserializeObject<TiposVariables>(await Send(request));
                    _cache.Set("__tv_tiposVariables", tv);
                }
                // Must be built before any formula or script is evaluated, because EvaluarFormula
                // and EjecutarScript pass all text through it.
                _replaceParametros = new ReplaceParametros(tv.value);

                // The miniplan is cached under the operation name; a null operation maps to the
                // empty key.
                _miniplan = (Miniplan)_cache.Get(operacion ?? "");
                NodeMiniplan? nodo = null;

                if (_miniplan == null)
                {
                    var request = KrakenD.NewRequest(HttpMethod.Get, $"flow/miniplan/{operacion}");
                    _miniplan = JsonConvert.DeserializeObject<Miniplan>(await Send(request));
                    _cache.Set(operacion ?? "", _miniplan);
                }
                // Covers a service response that deserializes to null.
                if (_miniplan == null)
                {
                    return new ErrorResult()
                    {
                        titulo = "Error - 100",
                        mensaje = "No se localiza un mini-plán válido",
                        template = "SysModalError"
                    };
                }
                // System keys are added before a paused context is merged. The merge only adds
                // keys that are missing, so these fresh values win over stored ones. _errorMessage
                // starts null; a non-null value after MainLoop triggers the undo path.
                _contexto.contextoOutput.Add("_idUsuario", idUsuario);
                _contexto.contextoOutput.Add("_cacheToken", cacheToken);
                _contexto.contextoOutput.Add("_idOperacion", _miniplan.idOperacion);
                _contexto.contextoOutput.Add("_idProducto", _miniplan.idProducto);
                _contexto.contextoOutput.Add("_jwt", jwt);
                _contexto.contextoOutput.Add("_token", null);
                _contexto.contextoOutput.Add("_isAuth", true);
                _contexto.contextoOutput.Add("_errorMessage", null);

                // Para poder llevar los datos de UI hacia los POST iniciales
                if (!string.IsNullOrEmpty(token))
                {
                    // A non-empty token means this call continues a flow that paused at a UI node
                    // on an earlier request.
                    _contexto.contextoOutput["_token"] = token;

                    /* Obtener el estado (stack de nodos) desde la cache para agregarlo al contexto nuevamente */
                    _nodoEjecucion = "ObtenerContexto";
                    // A missing entry means the stored context expired after _TIMEOUT or was
                    // removed when the flow ended, so the flow cannot continue.
                    var ctx = _cache.Get(token + "_" + cacheToken);
                    if (ctx == null)
                    {
                        return new ErrorResult()
                        {
                            titulo = "Error - 110",
                            mensaje = "Transcurrió demasiado tiempo para continuar la operación",
                            template = "SysModalError"
                        };
                    }
                    // The context was stored as JSON. Reading it as an ExpandoObject lets
                    // contextoOutput and contexto be walked as key/value pairs and copied back
                    // into the live dictionaries.
                    dynamic d = JsonConvert.DeserializeObject<ExpandoObject>(ctx.ToString(), new ExpandoObjectConverter());
                    dynamic? ps = d.contextoOutput;
                    foreach (dynamic p in ps)
                    {
                        if (!_contexto.contextoOutput.ContainsKey(p.Key))
                            _contexto.contextoOutput.Add(p.Key, p.Value);
                    }
                    dynamic? cs = d.contexto;
                    foreach (dynamic p in cs)
                    {
                        if (!_contexto.contexto.ContainsKey(p.Key))
                            _contexto.contexto.Add(p.Key, p.Value);
                    }
                    // The stored node is an expando after deserialization; a JSON round trip turns
                    // it back into a NodeMiniplan.
                    var jsonexpandoObject = JsonConvert.SerializeObject(d.nodoActual);
                    nodo = JsonConvert.DeserializeObject<NodeMiniplan>(jsonexpandoObject);
                    _contexto.nodoActual = nodo;
                    _nodoEjecucion = "ContextoObtenido";

                    // Data posted by the UI is stored under the name of the node where the flow
                    // paused, replacing any earlier value, so formulas can reach the user's input
                    // by that node name.
                    if (data != null)
                    {
                        if (_contexto.contextoOutput.ContainsKey(nodo.nombre))
                        {
                            _nodoEjecucion = "ContextoExistente";
                            _contexto.contextoOutput[nodo.nombre] = JsonConvert.DeserializeObject<ExpandoObject>(data.ToString(), new ExpandoObjectConverter());
                        }
                        else
                        {
                            _nodoEjecucion = "ContextoNuevo";
                            _contexto.contextoOutput.Add(nodo.nombre, JsonConvert.DeserializeObject<ExpandoObject>(data.ToString(), new ExpandoObjectConverter()));
                        }
                    }

                    // The resumed run starts at the node after the paused UI node, and the branch
                    // is chosen with the data just merged.
                    _nodoEjecucion = "Parte de " + nodo.nombre;
                    // A null result flows into MainLoop unchecked, so the paused node needs a
                    // connection that resolves.
                    nodo = ObtenerProximoNodo(nodo);
                }
                else
                {
                    // A new run starts at the first INICIO node, and any incoming data is stored
                    // under its name.
                    nodo = _miniplan.nodos.FirstOrDefault(m => { return m.tipoNodoFuncional.Equals("INICIO"); });
                    if (nodo == null)
                    {
                        return new ErrorResult()
                        {
                            titulo = "Error - 120",
                            mensaje = "El mini-plán no posee un nodo de inicio",
                            template = "SysModalError"
                        };
                    }
                    else if (data != null)
                    {
                        if (_contexto.contextoOutput.ContainsKey(nodo.nombre))
                            _contexto.contextoOutput[nodo.nombre] = JsonConvert.DeserializeObject<ExpandoObject>(data.ToString(), new ExpandoObjectConverter());
                        else
                            _contexto.contextoOutput.Add(nodo.nombre, JsonConvert.DeserializeObject<ExpandoObject>(data.ToString(), new ExpandoObjectConverter()));
                    }
                }

                // VARIABLE GLOBALES
                var variables = _cache.Get("variables_" + cacheToken);
                if (variables != null)
                {
                    // Global variables are cached flat as "context.variable" keys and regrouped
                    // here by the part before the first dot. For example, "miPrimitiva.variableA"
                    // = 10 becomes _server.miPrimitiva.variableA = 10 for formulas to read.
                    Dictionary<string, object>? varPerFlow = new Dictionary<string, object>();
                    IDictionary<string, object>? dictVariablesKeyFlatValue = JsonConvert.DeserializeObject<ExpandoObject>(variables.ToString(), new ExpandoObjectConverter());
                    foreach (KeyValuePair<string, object> var in dictVariablesKeyFlatValue)
                    {
                        string[] keys = var.Key.Split('.');
                        if (!varPerFlow.ContainsKey(keys[0]))
                            varPerFlow.Add(keys[0], new Dictionary<string, object>());
                        (varPerFlow[keys[0]] as IDictionary<string, object>).Add(keys[1], var.Value);
                    }
                    // A JSON round trip turns the nested dictionaries into ExpandoObjects so
                    // formulas can use member access on _server.
                    var jsonString = JsonConvert.SerializeObject(varPerFlow);
                    if (!_contexto.contextoOutput.ContainsKey("_server"))
                        _contexto.contextoOutput.Add("_server", JsonConvert.DeserializeObject<ExpandoObject>(jsonString, new ExpandoObjectConverter()));
                    else
                        _contexto.contextoOutput["_server"] = JsonConvert.DeserializeObject<ExpandoObject>(jsonString, new ExpandoObjectConverter());
                }

                // MainLoop returns the payload of the UI node where it stopped, or null when the
                // flow ended without a screen.
                var output = MainLoop(nodo);

                // Camino UNDO
                if (_contexto.contextoOutput["_errorMessage"] != null)
                {
                    // On a recorded error the token is nulled so the context is deleted rather
                    // than saved, and every side effect pushed so far is undone.
                    _token = null;
                    UndoOperations();
                }

                // _server is removed before caching because global variables are rebuilt from
                // their own cache entry on every call.
                if (_contexto.contextoOutput.ContainsKey("_server"))
                    _contexto.contextoOutput.Remove("_server");

                // No gestiona el contexto si el proceso finalizó
                if (_token != null)
                    _cache.Set(_token + "_" + cacheToken, JsonConvert.SerializeObject(_contexto, new ExpandoObjectConverter()), TimeSpan.FromMilliseconds(_TIMEOUT));
                else
                    _cache.Remove(_tokenOriginal + "_" + cacheToken);

                // Read after the run, because scripts work on contextoOutput and can change
                // _isAuth.
                bool isAuth = (bool)_contexto.contextoOutput["_isAuth"];

                // Buscar y actualizar parámetros de SERVER en el output de la operación
                if (output != null && ((IDictionary<string, Object>)output).ContainsKey("_server_variables"))
                {
                    // An output carrying _server_variables updates the global variables and is
                    // then stripped of that key before being returned. An entry with a variable
                    // name sets one "context.variable" key. An entry with an empty variable
                    // replaces the whole context: all its keys are removed and each property of
                    // data becomes a new key.
                    dynamic ex = output;
                    /*
                        {
                            _server_variables : [
                                {
                                    context : "miPrimitiva",
                                    variable : "variableA",
                                    data: 10
                                },
                                {
                                    context : "miPrimitiva",
                                    variable : "variableB",
                                    data: 20
                                },
                                {
                                    context : "miPrimitiva",
                                    variable : "variableC",
                                    data: 30
                                }
                            ]
                        }
                    */

                    var vs = _cache.Get("variables_" + cacheToken);
                    // Starts from the cached variables so entries not named in this output are
                    // kept.
                    IDictionary<string, object>? newVariables = null;
                    if (vs != null)
                        newVariables = JsonConvert.DeserializeObject<ExpandoObject>(vs.ToString(), new ExpandoObjectConverter());
                    else
                        newVariables = new Dictionary<string, object>();

                    // Entries are applied in order, so a later entry for the same key overwrites
                    // an earlier one.
                    foreach (var variable in (IEnumerable<dynamic>)ex._server_variables)
                    {
                        if (!string.IsNullOrEmpty((string)variable.variable))
                        {
                            // With the example above this builds the key "miPrimitiva.variableC"
                            // and stores 30.
                            var key = string.Format("{0}.{1}", variable.context, variable.variable);
                            if (newVariables.ContainsKey(key))
                                newVariables[key] = variable.data;
                            else
                                newVariables.Add(key, variable.data);
                        }
                        else
                        {
                            // The trailing dot in the prefix keeps context "a" from clearing keys
                            // of context "ab".
                            if (newVariables != null)
                            {
                                var clears = newVariables.Keys.Where(k => k.StartsWith($"{variable.context}.")).ToList();
                                foreach (var clear in clears)
                                    newVariables.Remove(clear);
                            }

                            // For a whole-context entry, data must be an object; each of its
                            // properties becomes a "context.property" key.
                            IDictionary<string, object>? ovars = (IDictionary<string, object>)variable.data;

                            foreach (var tvar in ovars)
                            {
                                var key = string.Format("{0}.{1}", variable.context, tvar.Key);
                                newVariables.Add(key, tvar.Value);
                            }
                        }
                    }

                    // Stored with no expiry, unlike the flow context.
                    _cache.Set("variables_" + cacheToken, JsonConvert.SerializeObject(newVariables, new ExpandoObjectConverter()));

                    ((IDictionary<string, Object>)output).Remove("_server_variables");
                }

                // The context and evaluator are dropped after being saved, so the object does not
                // carry values into another call.
                _contexto.Clear();
                _evaluator = null;

                return new ResponseObject
                {
                    operacion = _operacion,
                    isAuth = isAuth,
                    token = _token,
                    data = output
                };
            }
            catch (Exception ex)
            {
                // Any exception, including the ones thrown for _errorMessage, undoes the pushed
                // operations. The cached context is then deleted under the original token whenever
                // _token is still set.
                UndoOperations();
                if (_token != null)
                {
                    _cache.Remove(_tokenOriginal + "_" + cacheToken);
                }
                _evaluator = null;
                _contexto.Clear();

                // The message starts with _nodoEjecucion so the failing step can be identified.
                return new ErrorResult()
                {
                    titulo = "Error 500",
                    mensaje = _nodoEjecucion + ": " + ex.Message,
                    template = "SysModalError"
                };
            }
        }

        /// <summary>
        /// Pops operations in reverse order of execution. For each one it sends a request to the
        /// same URL with the same method, carrying a header that names the UNDO action and the
        /// transaction id of the original call. A failing undo is ignored, so the remaining ones
        /// are still tried.
        /// </summary>
        private void UndoOperations()
        {
            Undo? u = null;
            while (_undoStack.Count > 0)
            {
                u = _undoStack.Pop();
                var header = new KrakenD.Header(u.accionPrimitivaUNDO, idUsuario: 0, transactionid: u.transactionId);
                var undoCommand = new KrakenD.RequestUndo(header);
                /* Hacer UNDO de la operación */
                try
                {
                    var request = NewRequest(u.metodo, u.url, undoCommand.ToJson());
                    // Blocks on the asynchronous send, so undos run one after another.
                    var response = KrakenD.SendSync(request).Result; // No es necesario verficar la respuesta.
                }
                catch (Exception) { }
            }
            // The loop has already emptied the stack; Clear only leaves it empty for the next run.
            _undoStack.Clear();
        }

        /// <summary>
        /// Handles one node per call and recurses into the next node. Primitive and script nodes
        /// can return the target of their ERROR connection, which is followed at once. Iteration
        /// nodes can replace the current node. The shared tail then ends the flow on a null node,
        /// stops at a non-transient UI node, or follows the node's connections through
        /// ObtenerProximoNodo.
        /// </summary>
        private ExpandoObject MainLoop(NodeMiniplan nodo)
        {
            _nodoEjecucion = nodo.nombre;

            switch (nodo.tipoNodoFuncional)
            {
                case "PRIMITIVA":
                    // A primitive whose method is SCRIPT runs its body through the evaluator
                    // instead of sending an HTTP request.
                    NodeMiniplan nMiniplan = null;
                    if (nodo.primitiva.metodo == "SCRIPT")
                    {
                        nMiniplan = EjecutarScript(nodo);
                    }
                    else
                    {
                        nMiniplan = EjecutarPrimitiva(nodo);
                    }
                    // A non-null node here is an ERROR target; it is followed directly and the
                    // node's normal connections are skipped.
                    if (nMiniplan != null)
                        return MainLoop(nMiniplan);
                    break;

                case "UI":
                    // Only builds the payload; whether the flow stops here is decided in the tail
                    // below.
                    EjecutarUI(nodo);
                    break;

                case "PROCESO":
                    // A PROCESO node runs its own script field; as with primitives, a returned
                    // node is an ERROR target.
                    NodeMiniplan nProceso = EjecutarScript(nodo);
                    if (nProceso != null)
                        return MainLoop(nProceso);
                    break;

                case "ITERACION":
                    // Returns null while items remain, so the normal connections of the ITERACION
                    // node lead into the loop body. When the list is exhausted it returns the
                    // matching FIN_ITERACION node, whose connections then lead past the loop.
                    NodeMiniplan? nIteracion = IniciarIteracion(nodo.nombre, nodo.campoIteracion);
                    if (nIteracion != null)
                    {
                        nodo = nIteracion;
                    }
                    break;

                case "INTERRUMPIR_ITERACION":
                    // Jumps straight to the matching FIN_ITERACION node and resets the counter;
                    // the tail then follows the connections that leave the loop.
                    nodo = InterrumpirIteracion(nodo.nombre, nodo.campoIteracion);
                    break;

                case "FIN_ITERACION":
                    // Goes back to the ITERACION node of the same field so it can take the next
                    // item. Each pass adds recursion depth, so the stack grows with the number of
                    // items.
                    nodo = FinalizarIteracion(nodo.campoIteracion);
                    return MainLoop(nodo);
            }

            // Reached when no next node was found, for example an interruption without a matching
            // FIN_ITERACION node; the flow ends.
            if (nodo == null)
            {
                RemoveToken();
                return null;
            }
            // A UI node with transitorio 0 stops the walk. If it has connections, the flow pauses:
            // a token is created if none exists (a Guid without hyphens, 32 hex characters) and
            // the node is stored so the context can be cached. With no connections it is the final
            // screen and the token is dropped. UI nodes with any other transitorio value fall
            // through and continue.
            if (nodo.tipoNodoFuncional.Equals("UI") && nodo.transitorio == 0)
            {
                if (nodo.conexiones.Count > 0)
                {
                    if (_contexto.contextoOutput["_token"] == null)
                    {
                        _token = Guid.NewGuid().ToString().Replace("-", "");
                        _contexto.contextoOutput["_token"] = _token;
                    }
                    _contexto.nodoActual = nodo; // Guarda el estado
                }
                else
                {
                    RemoveToken();
                }
                return _contexto.contexto[nodo.nombre] as ExpandoObject;
            }
            // Any other node with connections continues to the node chosen by ObtenerProximoNodo;
            // no match ends the flow.
            if (nodo.conexiones.Count > 0)
            {
                NodeMiniplan np = ObtenerProximoNodo(nodo);
                if (np == null)
                {
                    RemoveToken();
                    return null;
                }
                return MainLoop(np);
            }
            // A node without connections ends the flow.
            RemoveToken();
            return null;
        }

        /// <summary>
        /// A single DIRECTA connection is followed without evaluating anything. Otherwise a DIRECTA
        /// connection is the fallback, and a conditional connection whose condition is true
        /// overrides it. If several conditions are true, the last one in the list wins. Example:
        /// DIRECTA to A plus a condition to B gives B when the condition is true and A when it is
        /// false. With no DIRECTA connection and no true condition the result is null.
        /// </summary>
        private NodeMiniplan? ObtenerProximoNodo(NodeMiniplan nodo)
        {
            if (nodo.conexiones.Count == 1 && nodo.conexiones[0].tipoConexion.Equals("DIRECTA"))
                return _miniplan.nodos.FirstOrDefault(n => { return n.id.Equals(nodo.conexiones[0].target); });

            string target = null;
            string newTarget = null;
            foreach (var conexion in nodo.conexiones)
            {
                if (conexion.tipoConexion.Equals("DIRECTA"))
                    target = conexion.target;
                else
                {
                    if (conexion.condicion != null)
                    {
                        // Conditions are always evaluated as formulas, whatever type they carry;
                        // the value is written onto the connection object itself.
                        conexion.condicion.tipoTransformacion = "FORMULA";
                        object eval = EvaluarTransformadorCondicion(conexion.condicion);
                        // Only a boolean true counts; a failed evaluation returns null and is
                        // treated as false.
                        if (eval is bool bEval && bEval)
                            newTarget = conexion.target;
                    }
                }
            }
            string targetId = !string.IsNullOrEmpty(newTarget) ? newTarget : target;

            if (targetId != null)
                return _miniplan.nodos.FirstOrDefault(n => { return n.id.Equals(targetId); });

            return null;
        }

        /// <summary>
        /// Points the evaluator at contextoOutput, then picks the transformation by its type name;
        /// an unknown type gives null.
        /// </summary>
        private object EvaluarTransformadorCondicion(TransformadorMiniplanConexion transformador)
        {
            _evaluator.Variables = this._contexto.contextoOutput;
            switch (transformador.tipoTransformacion)
            {
                case "FORMULA":
                    return EvaluarYManejarImagen(transformador.formula, transformador.tipoDatoPrimitivo);

                case "REEMPLAZO":
                    return EvaluarReemplazo(transformador);

                case "MAYUSCULAS":
                    // The formula must yield a string or null; the cast throws for other result
                    // types.
                    string eMayuscula = (string)EvaluarFormula(transformador.formula);
                    return eMayuscula != null ? eMayuscula.ToUpper() : null;

                case "MINUSCULAS":
                    string eMinuscula = (string)EvaluarFormula(transformador.formula);
                    return eMinuscula != null ? eMinuscula.ToLower() : null;

                case "MAYUSCULAS_MINUSCULAS":
                    string eMayusculaMinuscula = (string)EvaluarFormula(transformador.formula);
                    // Example: "hOLA mUNDO" becomes "Hola mundo".
                    return Capitalizar(eMayusculaMinuscula);

                case "CONDICION_VALOR":
                    return EvaluarCondicionValor(transformador);
                default:
                    return null;
            }
        }

        /// <summary>
        /// For the IMAGEN type the evaluated value is a key, and the value stored under it in the
        /// keyValue service is returned instead.
        /// </summary>
        private object EvaluarYManejarImagen(string formula, string tipoDatoPrimitivo)
        {
            var evaluacion = EvaluarFormula(formula);

            if (evaluacion != null && tipoDatoPrimitivo == "IMAGEN")
            {
                return ObtenerImagenDesdeServicio(evaluacion.ToString());
            }
            return evaluacion;
        }
        /// <summary>
        /// Trims each line, drops lines that start with "//" and joins the rest with spaces, so a
        /// multi-line formula becomes one expression. Only whole-line comments are dropped.
        /// Placeholders are then replaced from contextoOutput. Any failure is logged and returns
        /// null, which callers treat as no value or as false.
        /// </summary>
        private object EvaluarFormula(string formula)
        {
            try
            {
                string cleanedCode = string.Join(" ",
                    formula.Split('\n')
                            .Select(line => line.Trim())
                            .Where(trimmedLine => !trimmedLine.StartsWith("//")));

                var replacedFormula = _replaceParametros.Replace(cleanedCode, _contexto.contextoOutput);

                return _evaluator.Evaluate(replacedFormula);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Evaluar Formula " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Blocks on the request. Any failure, or a response without a value property, is logged
        /// and returns null.
        /// </summary>
        private object ObtenerImagenDesdeServicio(string key)
        {
            try
            {
                var request = KrakenD.NewRequest(HttpMethod.Get, $"keyValue/get/{key}");
                var response = KrakenD.SendSync(request).Result;
                dynamic responseExpando = JsonConvert.DeserializeObject<ExpandoObject>(response, new ExpandoObjectConverter());
                return responseExpando.value;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error ObtenerImagenDesdeServicio " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Null or empty text is returned unchanged; otherwise only the first character is
        /// uppercase.
        /// </summary>
        private string Capitalizar(string texto)
        {
            if (string.IsNullOrEmpty(texto))
                return texto;
            char primeraLetra = char.ToUpper(texto[0]);
            return primeraLetra + texto.Substring(1).ToLower();
        }

        /// <summary>
        /// Treats the two fields as a lookup table: the lines of valorOrigen and valorDestino are
        /// paired by position. Example: origin "A\nB", destination "Activo\nBaja" and a formula
        /// giving "B" return "Baja". Lists of different length, or a value with no exact match,
        /// return the evaluated value unchanged.
        /// </summary>
        private object EvaluarReemplazo(TransformadorMiniplanConexion transformador)
        {
            // Reemplazo de texto
            string[] valoresOrigen = transformador.valorOrigen.Split('\n'); // Valores originales
            string[] valoresDestino = transformador.valorDestino.Split('\n'); // Valores a reemplazar

            var evaluFormula = EvaluarFormula(transformador.formula);

            if (valoresOrigen.Length == valoresDestino.Length && evaluFormula != null)
            {
                string valor = evaluFormula.ToString();
                for (int i = 0; i < valoresOrigen.Length; i++)
                {
                    if (valoresOrigen[i].Equals(valor))
                    {
                        return valoresDestino[i]; // Reemplazo del valor actual con el valor correspondiente
                    }
                }
            }
            return evaluFormula;
        }

        /// <summary>
        /// Each line of valorOrigen is a condition formula and the line in the same position in
        /// valorDestino is its result formula. The first condition that evaluates to true has its
        /// result evaluated, with IMAGEN handling, and returned. Example: if the first condition is
        /// false and the second true, the second result line is returned. Lists of different
        /// length, or no true condition, give null.
        /// </summary>
        private object EvaluarCondicionValor(TransformadorMiniplanConexion transformador)
        {
            // Reemplazo de condicion valor
            var condicion = transformador.valorOrigen.Split('\n'); // Formulas que se evaluaran
            var resultado = transformador.valorDestino.Split('\n'); // Valores a resultantes con las formulas evaluadas

            if (condicion.Length == resultado.Length)
            {
                for (int i = 0; i < condicion.Length; i++)
                {
                    var evaluacionCondicion = EvaluarFormula(condicion[i]);

                    if (evaluacionCondicion is bool bCondicion && bCondicion)
                    {
                        return EvaluarYManejarImagen(resultado[i], transformador.tipoDatoPrimitivo);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Fills the URL and body templates by replacing {{name}} placeholders with the evaluated
        /// INPUT parameters, then sends the request. GET requests can be retried until a condition
        /// holds; POST, PUT and DELETE requests can push an undo entry. The response is stored
        /// under the node name. The method returns the ERROR target on failure, or null to let
        /// MainLoop follow the normal connections. If there is no ERROR connection it records
        /// _errorMessage and throws.
        /// </summary>
        private NodeMiniplan EjecutarPrimitiva(NodeMiniplan nodo)
        {
            string url = nodo.primitiva.url ?? "";
            string body = nodo.primitiva.templateBodyJson ?? "";

            // Reemplazo de valores input primitiva
            foreach (TransformadorMiniplan parametro in nodo.parametros.Where(n => { return n.tipoParametro.Equals("INPUT"); }))
            {
                if (parametro.tipoTransformacion != null)
                {
                    // A list value is written into the body as a JSON array; the URL is not
                    // changed for lists.
                    object value_p = EvaluarTransformador(parametro.tipoDatoPrimitivo, parametro.formula, parametro.tipoTransformacion, parametro.valorOrigen, parametro.valorDestino);
                    if (value_p is List<object> listValueP)
                    {
                        var json = JsonConvert.SerializeObject(listValueP);
                        body = body.Replace("{{" + parametro.nombre + "}}", json);
                    }
                    else if (value_p != null)
                    {
                        // Se reemplaza cuando el valor en el campo NO es un arreglo
                        string val = Convert.ToString(value_p);
                        // Values are put into JSON or the URL as text. A decimal comma becomes a
                        // dot ("3,5" becomes "3.5"), and booleans are lowercased ("True" becomes
                        // "true").
                        if (parametro.tipoDatoPrimitivo.Equals("NUMERICO") && val.IndexOf(",") != -1)
                            val = val.Replace(",", ".");
                        if (parametro.tipoDatoPrimitivo.Equals("LOGICO"))
                            val = val.ToLower();

                        url = url.Replace("{{" + parametro.nombre + "}}", val);
                        body = body.Replace("{{" + parametro.nombre + "}}", val);
                    }
                }
                else if (parametro.nombre.IndexOf("_", 1) != -1 && parametro.tipoDatoPrimitivo.StartsWith("ARRAY"))
                {
                    // Reemplazo de los parámetros de tipo ARRAY
                    body = body.Replace("{{" + parametro.nombre + "}}", "%%" + parametro.nombre + "%%");
                }
                else
                {
                    // Parameters with no transformation that do not match the array rule above
                    // become the literal null. The array rule is an underscore after the first
                    // character and a type starting with ARRAY; those get a %%name%% marker that
                    // is removed later.
                    url = url.Replace("{{" + parametro.nombre + "}}", "null");
                    body = body.Replace("{{" + parametro.nombre + "}}", "null");
                }
            }

            ////////////////////// BUSQUEDA DE HEADERS

            var header = "";
            var headerValue = "";

            var sep = url.IndexOf(" -H ");

            if (sep != -1)
            {
                var headers = url.Substring(sep + " -H ".Length).Trim();
                var headersSegments = headers.Split('=');
                header = headersSegments[0].Trim();
                headerValue = headersSegments[1].Trim();

                url = url.Substring(0, sep).Trim();

                Console.WriteLine($"header: {header} url: {url}");
            }

            //////////////////////

            HttpMethod metodo = null;
            switch (nodo.primitiva.metodo)
            {
                // Sends the request in a loop. Without condicionRespuesta the first valid response
                // ends the loop. Otherwise the response is stored as _actualResponse and the
                // condition is evaluated, and the request is repeated until the condition is true
                // or the retries are used up.
                case "GET": // GET
                    dynamic response_get = null;
                    int cReintentos = 0;
                    Console.WriteLine("orquesta - Metodo: GET URL: " + url);
                    while (true)
                    {
                        HttpRequestMessage request_get;
                        // Absolute URLs are sent as external requests; any other URL is a path
                        // sent through KrakenD.
                        if (url.StartsWith($"http:") || url.StartsWith($"https:"))
                        {
                            request_get = KrakenD.NewRequestExternal(HttpMethod.Get, url);
                            if (header != "") { request_get.Headers.Add(header, headerValue); }
                        }
                        else
                        {
                            request_get = KrakenD.NewRequest(HttpMethod.Get, url);
                        }
                        var result = KrakenD.SendSync(request_get).Result;
                        response_get = JsonConvert.DeserializeObject<ExpandoObject>(result, new ExpandoObjectConverter());

                        // The monitor is registered again on every attempt, with the latest
                        // response.
                        if (!string.IsNullOrEmpty(nodo.primitiva.monitor))
                            SubscriptionsHub.AddMonitor(
                                (string)_contexto.contextoOutput["_cacheToken"],
                                (int)_contexto.contextoOutput["_idUsuario"],
                                nodo.primitiva.monitor,
                                nodo.primitiva.idPrimitiva,
                                nodo.primitiva.metodo,
                                url,
                                body: "",
                                nodo.primitiva.tiempoEsperaMilisegundos,
                                response: result, nodo.primitiva.frecuenciaMilisegundos
                            );

                        Console.WriteLine("orquesta - Response: " + result);
                        // Only KrakenD responses are checked. A null body or one carrying a titulo
                        // field counts as an error, which is routed to the ERROR connection or
                        // thrown so ProcesarOperacion undoes the run.
                        if (!url.StartsWith("http"))
                        {
                            // Manejo de errores internos Krakend
                            if (response_get == null || JsonConvert.DeserializeObject<ErrorResultPrimitiva>(result).titulo != null)
                            {
                                Console.WriteLine($"orquesta - ERROR : {url} : {response_get}");
                                ConexionMiniplan nodoError = nodo.conexiones.FirstOrDefault(n => { return n.tipoConexion.Equals("ERROR"); });
                                if (nodoError != null)
                                    return _miniplan.nodos.FirstOrDefault(n => { return n.id.Equals(nodoError.target); });
                                _contexto.contextoOutput["_errorMessage"] = "Respuesta nula";
                                throw new Exception(_contexto.contextoOutput["_errorMessage"].ToString());
                            }
                        }

                        // Reintentar si la condición es no verdadera, el tiempo máximo se utiliza para liberar la primitiva
                        if (string.IsNullOrEmpty(nodo.primitiva.condicionRespuesta))
                            break;

                        // Guardar la respuesta actual 
                        if (_contexto.contextoOutput.ContainsKey("_actualResponse"))
                            _contexto.contextoOutput["_actualResponse"] = response_get;
                        else
                            _contexto.contextoOutput.Add("_actualResponse", response_get);

                        // evaluar condición
                        _evaluator.Variables = _contexto.contextoOutput;
                        // The condition can refer to _actualResponse, which was just set to this
                        // attempt's response.
                        var condicion = nodo.primitiva.condicionRespuesta;
                        var condicionEvaluacion = false;
                        try
                        {
                            // Any failure, including a null or non-boolean result, leaves the
                            // condition false and counts as a failed attempt.
                            condicionEvaluacion = (bool)_evaluator.Evaluate(_replaceParametros.Replace(condicion, _contexto.contextoOutput));
                        }
                        catch (Exception ex) { }

                        if (condicionEvaluacion)
                            break;
                        // The counter grows after each failed check. With reintentos = 2 the
                        // request is sent three times before the error path runs.
                        cReintentos++;
                        if (cReintentos > nodo.primitiva.reintentos)
                        {
                            // No se cumple, error
                            ConexionMiniplan nodoError = nodo.conexiones.FirstOrDefault(n => { return n.tipoConexion.Equals("ERROR"); });
                            if (nodoError != null)
                                return _miniplan.nodos.FirstOrDefault(n => { return n.id.Equals(nodoError.target); });
                            _contexto.contextoOutput["_errorMessage"] = "Error respuesta nula";
                            throw new Exception(_contexto.contextoOutput["_errorMessage"].ToString());
                        }
                        // A null wait means retrying at once.
                        Thread.Sleep(nodo.primitiva.tiempoEsperaReintentos ?? 0);
                    }
                    // External responses are stored whole. KrakenD responses are unwrapped to
                    // their value property, and the whole response is kept when it has no such
                    // property, because the dynamic access throws and the catch uses the whole
                    // object.
                    if (_contexto.contextoOutput.ContainsKey(nodo.nombre))
                    {
                        if (url.StartsWith($"http:") || url.StartsWith($"https:"))
                        {
                            _contexto.contextoOutput[nodo.nombre] = response_get;
                        }
                        else
                        {
                            try
                            {
                                // If the response id is copied, it goes into every context key
                                // whose URL prefix in _ids matches the primitive URL.
                                _contexto.contextoOutput[nodo.nombre] = response_get.value;
                                foreach (KeyValuePair<string, string> id in _ids)
                                {
                                    if (nodo.primitiva.url.StartsWith(id.Key))
                                        _contexto.contextoOutput[id.Value] = response_get.value.id;
                                }
                            }
                            catch (Exception ex)
                            {
                                _contexto.contextoOutput[nodo.nombre] = response_get;
                                foreach (KeyValuePair<string, string> id in _ids)
                                {
                                    if (nodo.primitiva.url.StartsWith(id.Key))
                                        _contexto.contextoOutput[id.Value] = response_get.id;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (url.StartsWith($"http:") || url.StartsWith($"https:"))
                        {
                            _contexto.contextoOutput.Add(nodo.nombre, response_get);
                        }
                        else
                        {
                            try
                            {
                                _contexto.contextoOutput.Add(nodo.nombre, response_get.value);
                                foreach (KeyValuePair<string, string> id in _ids)
                                {
                                    if (nodo.primitiva.url.StartsWith(id.Key))
                                        _contexto.contextoOutput[id.Value] = response_get.value.id;
                                }
                            }
                            catch (Exception ex)
                            {
                                _contexto.contextoOutput.Add(nodo.nombre, response_get);
                                foreach (KeyValuePair<string, string> id in _ids)
                                {
                                    if (nodo.primitiva.url.StartsWith(id.Key))
                                        _contexto.contextoOutput[id.Value] = response_get.id;
                                }
                            }
                        }
                    }

                    // A GET never adds an undo entry.
                    return null;

                default: // POST / PUT / DELETE
                    // Maps the method name to an HttpMethod; the same value is saved in the undo
                    // entry.
                    switch (nodo.primitiva.metodo)
                    {
                        case "POST":
                            metodo = HttpMethod.Post;
                            break;

                        case "PUT":
                            metodo = HttpMethod.Put;
                            break;

                        case "DELETE":
                            metodo = HttpMethod.Delete;
                            break;
                    }

                    // The same id is written into the body at ||transactionId|| and stored in the
                    // undo entry, so the undo request names the transaction it reverses.
                    string transactionId = Guid.NewGuid().ToString();

                    // The first alternative captures a whole JSON string literal, escapes
                    // included, and puts it back through $1. The second matches whitespace outside
                    // strings, where $1 is empty. Example: { "a" : "x y" } becomes {"a":"x y"}.
                    body = Regex.Replace(body, @"(""(?:[^""\\]|\\.)*"")|\s+", "$1");
                    // Removes newlines that are left inside string literals, since the regex keeps
                    // those literals intact.
                    body = body.Replace("\n", "");

                    // Fills the system markers after whitespace removal, so their values are not
                    // compacted.
                    body = body.Replace("||primitiva||", nodo.primitiva.accionPrimitivaDO);
                    body = body.Replace("||timeout||", $"{_TIMEOUT}");
                    body = body.Replace("||transactionId||", transactionId);

                    Console.WriteLine("orquesta - prebody: " + body);
                    // For array parameters with no value, the %%name%% marker is removed together
                    // with the object around it. The cut runs from the character before the
                    // nearest "{" to the next "}". Example: [{"x":1},{"y":"%%a_b%%"}] becomes
                    // [{"x":1}].
                    foreach (TransformadorMiniplan parametro in nodo.parametros.Where
                        (n =>
                            {
                                return n.tipoParametro.Equals("INPUT") && n.nombre.IndexOf("_", 1) != -1 && n.tipoDatoPrimitivo.StartsWith("ARRAY");
                            }))
                    {
                        if (parametro.tipoTransformacion == null)
                        {
                            // Remover cuando el valor en el campo NO es un arreglo
                            int index = body.IndexOf("%%" + parametro.nombre + "%%");
                            if (index != -1)
                            {
                                int indIni = body.LastIndexOf("{", index);
                                int indFin = body.IndexOf("}", index);
                                int indFin2 = body.IndexOf("},", index);
                                if (indIni != -1)
                                {
                                    if (indFin2 != -1 && indFin2 == indFin)
                                    {
                                        var p1 = body.Substring(0, indIni - 1);
                                        var p2 = body.Substring(indFin2 + 1);
                                        body = p1 + p2;
                                    }
                                    else
                                    {
                                        var p1 = body.Substring(0, indIni - 1);
                                        var p2 = body.Substring(indFin + 1);
                                        body = p1 + p2;
                                    }
                                }
                            }
                        }
                    }

                    // Remover parámetros nulos de un conjunto de parámetros
                    // Reemplazar los parámetros con " null"
                    var matches = Regex.Matches(body, "\"{{((\\w*)(.\\w+|\\[\\d+\\])+?)}}\"");
                    foreach (var match in matches.Cast<Match>().Select(match => match.Value).ToList())
                    {
                        body = body.Replace(match, "null");
                    }
                    // Reemplazar los parámetros sin ""
                    matches = Regex.Matches(body, "{{((\\w*)(.\\w+|\\[\\d+\\])+?)}}");
                    foreach (var match in matches.Cast<Match>().Select(match => match.Value).ToList())
                    {
                        body = body.Replace(match, "null");
                    }
                    // Reemplazar "null"
                    matches = Regex.Matches(body, "\"null\"");
                    foreach (var match in matches.Cast<Match>().Select(match => match.Value).ToList())
                    {
                        body = body.Replace(match, "null");
                    }

                    Console.WriteLine($"orquesta - Metodo: {metodo} URL: {url} Body: {body}");

                    string response_s;
                    // External calls carry the optional -H header; KrakenD calls do not.
                    if (url.StartsWith($"http:") || url.StartsWith($"https:"))
                    {
                        var request = KrakenD.NewRequestExternal(metodo, url, body);
                        if (header != "") { request.Headers.Add(header, headerValue); }
                        response_s = KrakenD.SendSync(request).Result;
                    }
                    else
                    {
                        HttpRequestMessage request = KrakenD.NewRequest(metodo, url, body);
                        response_s = KrakenD.SendSync(request).Result;
                    }

                    if (!string.IsNullOrEmpty(nodo.primitiva.monitor))
                    {
                        SubscriptionsHub.AddMonitor(
                                        (string)_contexto.contextoOutput["_cacheToken"],
                                        (int)_contexto.contextoOutput["_idUsuario"],
                                        nodo.primitiva.monitor,
                                        nodo.primitiva.idPrimitiva,
                                        nodo.primitiva.metodo,
                                        url,
                                        body,
                                        nodo.primitiva.tiempoEsperaMilisegundos,
                                        response: response_s, nodo.primitiva.frecuenciaMilisegundos
                                    );
                    }

                    // An empty external response is replaced by {"result":true} so it deserializes
                    // to an object and counts as success. An empty KrakenD response is not
                    // replaced and so takes the error path below.
                    if (url.StartsWith("http") && string.IsNullOrEmpty(response_s))
                    {
                        var obj = new { result = true };
                        response_s = JsonConvert.SerializeObject(obj);
                    }

                    Console.WriteLine("orquesta - Response: " + response_s);
                    dynamic response_post = JsonConvert.DeserializeObject<ExpandoObject>(response_s, new ExpandoObjectConverter());

                    // Same error rule as for GET: a null body or a titulo field routes to the
                    // ERROR connection, or throws.
                    if (!url.StartsWith("http"))
                    {
                        // Manejo de errores internos Krakend
                        if (response_post == null || JsonConvert.DeserializeObject<ErrorResultPrimitiva>(response_s).titulo != null)
                        {
                            Console.WriteLine($"orquesta - ERROR : {url} : {response_post}");
                            Console.WriteLine($"orquesta - ERROR : Body : {body}");
                            ConexionMiniplan nodoError = nodo.conexiones.FirstOrDefault(n => {  return n.tipoConexion.Equals("ERROR"); });
                            if (nodoError != null)
                                return _miniplan.nodos.FirstOrDefault(n => { return n.id.Equals(nodoError.target); });
                            _contexto.contextoOutput["_errorMessage"] = "Error: Respuesta nula";
                            throw new Exception(_contexto.contextoOutput["_errorMessage"].ToString());
                        }
                    }

                    // Stored like a GET response but without copying ids.
                    if (_contexto.contextoOutput.ContainsKey(nodo.nombre))
                    {
                        if (url.StartsWith($"http:") || url.StartsWith($"https:"))
                        {
                            _contexto.contextoOutput[nodo.nombre] = response_post;
                        }
                        else
                        {
                            try
                            {
                                _contexto.contextoOutput[nodo.nombre] = response_post.value;
                            }
                            catch (Exception ex)
                            {
                                _contexto.contextoOutput[nodo.nombre] = response_post;
                            }
                        }
                    }

                    else
                    {
                        if (url.StartsWith($"http:") || url.StartsWith($"https:"))
                        {
                            _contexto.contextoOutput.Add(nodo.nombre, response_post);
                        }
                        else
                        {
                            try
                            {
                                _contexto.contextoOutput.Add(nodo.nombre, response_post.value);
                            }
                            catch (Exception ex)
                            {
                                _contexto.contextoOutput.Add(nodo.nombre, response_post);
                            }
                        }
                    }

                    // Pushed only after a successful response and only when an UNDO action is set.
                    // It keeps the method, the URL after header removal, and the transaction id.
                    if (!string.IsNullOrEmpty(nodo.primitiva.accionPrimitivaUNDO))
                        _undoStack.Push(
                            new Undo()
                            {
                                accionPrimitivaUNDO = nodo.primitiva.accionPrimitivaUNDO,
                                metodo = metodo,
                                transactionId = transactionId,
                                url = url
                            }
                        );

                    return null;
            }
        }

        /// <summary>
        /// Builds the payload of a UI node in contexto under the node name. On the first visit it
        /// writes "template", then the evaluated top-level INPUT values, then nested objects and
        /// arrays for the TEMPLATE-typed parameters. On later visits, for example inside a loop,
        /// the top-level values are refreshed. Array items are appended when their content is new,
        /// and existing nested objects are kept.
        /// </summary>
        private void EjecutarUI(NodeMiniplan nodo)
        {
            // Si no está en el contexto lo agrega
            if (!_contexto.contexto.ContainsKey(nodo.nombre))
            {
                _contexto.contexto.Add(nodo.nombre, new ExpandoObject());

                // Arma el objeto a enviar en el cuerpo 
                bool isEmpty = true;

                IDictionary<string, object> data = (IDictionary<string, object>)_contexto.contexto[nodo.nombre];
                // The blank TransformadorMiniplan passed next stands for the top level: parameters
                // whose padre equals its nombre are written directly into data.
                data.Add("template", nodo.nombreTemplate);

                getInnerParamsFlat(data, nodo, new TransformadorMiniplan());

                // "template" is always present, so a count above one means at least one value was
                // added.
                if (data.Count > 1)
                    isEmpty = false;

                // context is where the next TEMPLATE parameter is attached. Parameters are taken
                // in list order, so a child must follow its parent. A parameter with no padre
                // attaches to the root. One whose padre is not the previous parameter's name
                // attaches to data[last.padre], which is looked up only at the root level.
                object context = data;
                TransformadorMiniplan last = null;
                foreach (var param in nodo.parametros.Where(n => { return !n.tipoDatoPrimitivo.IndexOf("TEMPLATE").Equals(-1); }))
                {
                    if (isEmpty)
                        isEmpty = false;
                    if (param.padre == null)
                    {
                        context = data;
                    }
                    else if (last != null && param.padre != last.nombre)
                    {
                        context = data[last.padre];
                    }
                    last = param;
                    if (context is List<ExpandoObject> l)
                    {
                        IDictionary<string, Object> x = new System.Dynamic.ExpandoObject();
                        if (param.tipoDatoPrimitivo == "ARRAY_TEMPLATE")
                        {
                            x.Add(param.nombre, new List<ExpandoObject>());
                            ExpandoObject i = getInnerParams(nodo, param);
                            // An array template always gets a list. Its first item is added, and
                            // becomes the context for children, only when it holds values beyond
                            // "template"; otherwise the list stays empty and the context does not
                            // move.
                            if (i.Count() > 1)
                            {
                                ((List<ExpandoObject>)x[param.nombre]).Add(i);
                                context = i;
                            }
                        }
                        else
                        {
                            x.Add(param.nombre, getInnerParams(nodo, param));
                            context = x[param.nombre];
                        }
                    }
                    else
                    {
                        IDictionary<string, Object> x = context as IDictionary<string, Object>;
                        if (param.tipoDatoPrimitivo == "ARRAY_TEMPLATE")
                        {
                            x.Add(param.nombre, new List<ExpandoObject>());
                            ExpandoObject i = getInnerParams(nodo, param);
                            if (i.Count() > 1)
                            {
                                ((List<ExpandoObject>)x[param.nombre]).Add(i);
                                context = i;
                            }
                        }
                        else
                        {
                            // A plain template becomes a nested object of its evaluated children
                            // and becomes the context for the following parameters.
                            var val = getInnerParams(nodo, param);
                            x.Add(param.nombre, val);
                            context = x[param.nombre];
                        }
                    }
                }

                // Runs the top-level fill again when neither values nor template parameters were
                // added.
                if (isEmpty)
                {
                    getInnerParamsFlat(data, nodo, new TransformadorMiniplan());
                }
            }
            else
            {
                // Si ya existe 
                IDictionary<string, object> data = (IDictionary<string, object>)_contexto.contexto[nodo.nombre];

                // Re-evaluates the top-level values on every visit so they reflect the current
                // context.
                getInnerParamsFlat(data, nodo, new TransformadorMiniplan());

                object context = data;
                bool isEmpty = true;
                TransformadorMiniplan last = null;
                foreach (var param in nodo.parametros.Where(n => { return !n.tipoDatoPrimitivo.IndexOf("TEMPLATE").Equals(-1); }))
                {
                    isEmpty = false;
                    if (param.padre == null)
                    {
                        context = data;
                    }
                    else if (last != null && param.padre != last.nombre)
                    {
                        context = data[last.padre];
                    }

                    IDictionary<string, Object> x = null;
                    // When the context is a list, new children attach to its last item.
                    if (context is IEnumerable<object> l)
                    {
                        x = l.LastOrDefault() as IDictionary<string, Object>;
                    }
                    else
                    {
                        x = (IDictionary<string, Object>)context;
                    }

                    last = param;

                    if (x != null)
                    {
                        // A new array item is compared with the existing items by their JSON text
                        // and appended only when none match. Either way the matching or new item
                        // becomes the context. Example: two loop passes with different values give
                        // two items; a repeated pass with the same values adds none.
                        if (param.tipoDatoPrimitivo == "ARRAY_TEMPLATE")
                        {
                            var val = getInnerParams(nodo, param);
                            if (val.Count() > 1)
                            {
                                IDictionary<string, object> e = null;
                                // On this path the list under the parameter name must already
                                // exist from the first visit.
                                foreach (IDictionary<string, object> item in (System.Collections.IList)x[param.nombre])
                                {
                                    if (JsonConvert.SerializeObject(item).Equals(JsonConvert.SerializeObject(val)))
                                    {
                                        e = item;
                                        break;
                                    }
                                }
                                if (e == null)
                                {
                                    ((System.Collections.IList)x[param.nombre]).Add(val);
                                    context = val;
                                }
                                else
                                {
                                    context = e;
                                }
                            }
                            else
                            {
                                // Array de objetos vacíos 
                                if (!x.ContainsKey(param.nombre))
                                {
                                    x.Add(param.nombre, new List<ExpandoObject>());
                                    context = (List<ExpandoObject>)x[param.nombre];
                                }
                                else
                                {
                                    try
                                    {
                                        System.Collections.IList ll = (System.Collections.IList)x[param.nombre];
                                        context = ll[ll.Count - 1];
                                    }
                                    catch (Exception ex) { }
                                }
                            }
                        }
                        else
                        {
                            // A plain nested object is built only on the first visit; later visits
                            // keep its first values.
                            if (!x.ContainsKey(param.nombre))
                            {
                                var val = getInnerParams(nodo, param);
                                if (!x.ContainsKey(param.nombre))
                                    x.Add(param.nombre, val);
                                else
                                    x[param.nombre] = val;
                            }
                            context = x[param.nombre];
                        }
                    }
                }

                if (isEmpty)
                {
                    TransformadorMiniplan te = new TransformadorMiniplan();
                    getInnerParamsFlat(data, nodo, te);
                }
            }
        }

        /// <summary>
        /// Builds the object for a template parameter. "template" holds the parent's name, and each
        /// INPUT child that has a transformation adds its evaluated value. "template" is added
        /// exactly once, so a count above one means at least one child value.
        /// </summary>
        private ExpandoObject getInnerParams(NodeMiniplan nodo, TransformadorMiniplan parametro)
        {
            IDictionary<string, Object> innerData = new ExpandoObject();
            bool first = false;

            foreach (var param in nodo.parametros.Where
                        (nod =>
                        {
                            return nod.tipoParametro.Equals("INPUT") && nod.padre == parametro.nombre;
                        }))
            {
                if (param.tipoTransformacion != null)
                {
                    if (!first)
                    {
                        innerData.Add("template", parametro.nombre);
                        first = true;
                    }
                    innerData.Add(param.nombre, EvaluarTransformador(param.tipoDatoPrimitivo, param.formula, param.tipoTransformacion, param.valorOrigen, param.valorDestino));
                }
            }

            if (!first)
                innerData.Add("template", parametro.nombre);

            return innerData as ExpandoObject;
        }

        /// <summary>
        /// Writes evaluated child values straight into an existing dictionary, overwriting earlier
        /// ones. "template" is added only when absent, so a UI payload keeps its nombreTemplate.
        /// </summary>
        private void getInnerParamsFlat(IDictionary<string, object> data, NodeMiniplan nodo, TransformadorMiniplan parametro)
        {
            bool first = false;

            foreach (var param in nodo.parametros.Where
                        (nod =>
                        {
                            return nod.tipoParametro.Equals("INPUT") && nod.padre == parametro.nombre;
                        }))
            {
                if (param.tipoTransformacion != null)
                {
                    if (!first)
                    {
                        if (!data.ContainsKey("template"))
                            data.Add("template", parametro.nombre);
                        first = true;
                    }
                    if (!data.ContainsKey(param.nombre))
                        data.Add(param.nombre, EvaluarTransformador(param.tipoDatoPrimitivo, param.formula, param.tipoTransformacion, param.valorOrigen, param.valorDestino));
                    else
                        data[param.nombre] = EvaluarTransformador(param.tipoDatoPrimitivo, param.formula, param.tipoTransformacion, param.valorOrigen, param.valorDestino);
                }
            }
        }

        /// <summary>
        /// A SCRIPT primitive takes its script from templateBodyJson; a PROCESO node uses its
        /// script field. An empty script does nothing. The script is cleaned like a formula, has
        /// its placeholders replaced, and is run with the evaluator bound to contextoOutput, so its
        /// assignments change flow variables. On failure it returns the ERROR target, or records
        /// _errorMessage and throws.
        /// </summary>
        private NodeMiniplan EjecutarScript(NodeMiniplan nodo)
        {
            string script = "";
            if (nodo.tipoNodoFuncional == "PRIMITIVA")
            {
                script = nodo.primitiva.templateBodyJson;
            }
            else
            {
                script = nodo.script;
            }

            if (string.IsNullOrEmpty(script))
                return null;

            _evaluator.Variables = _contexto.contextoOutput;

            try
            {
                string cleanedScript = string.Join(" ",
                    script.Split('\n')
                            .Select(line => line.Trim())
                            .Where(trimmedLine => !trimmedLine.StartsWith("//")));

                _evaluator.ScriptEvaluate(_replaceParametros.Replace(cleanedScript, _contexto.contextoOutput));
            }
            catch (Exception ex)
            {
                ConexionMiniplan nodoError = nodo.conexiones.FirstOrDefault(n => { return n.tipoConexion.Equals("ERROR"); });
                if (nodoError != null)
                    return _miniplan.nodos.FirstOrDefault(n => { return n.id.Equals(nodoError.target); });

                Console.WriteLine("orquesta - ERROR : " + ex.Message + " : " + script);

                _contexto.contextoOutput["_errorMessage"] = "Error ejecutando script " + nodo.nombre;
                throw new Exception(_contexto.contextoOutput["_errorMessage"].ToString());
            }

            // Takes back the evaluator's variable dictionary so variables created by the script
            // stay in contextoOutput.
            _contexto.contextoOutput = _evaluator.Variables;
            return null;
        }

        /// <summary>
        /// Moves the counter of the field forward by one and reads the list length from
        /// contextoOutput. The current item goes under the ITERACION node name. Example with three
        /// items: visits one to three store items 0, 1 and 2; the fourth visit gets index 3, which
        /// is at least 3, so the loop is interrupted. A missing list, or a value without Count,
        /// leaves the length at -1 and ends the loop at once.
        /// </summary>
        private NodeMiniplan IniciarIteracion(string nombreNodo, string campoIteracion)
        {
            if (!_iteraciones.ContainsKey(campoIteracion))
                _iteraciones.Add(campoIteracion, -1);

            _iteraciones[campoIteracion] = _iteraciones[campoIteracion] + 1;

            int iterador = -1;
            try
            {
                iterador = _contexto.contextoOutput[campoIteracion].Count;
            }
            catch (Exception ex) { }

            if (_iteraciones[campoIteracion] >= iterador)
                return InterrumpirIteracion(nombreNodo, campoIteracion);

            if (_contexto.contextoOutput.ContainsKey(nombreNodo))
                _contexto.contextoOutput[nombreNodo] = _contexto.contextoOutput[campoIteracion][_iteraciones[campoIteracion]];
            else
                _contexto.contextoOutput.Add(nombreNodo, _contexto.contextoOutput[campoIteracion][_iteraciones[campoIteracion]]);

            return null;
        }

        /// <summary>
        /// Finds the ITERACION node of the same field so MainLoop can return to it; null if there
        /// is none.
        /// </summary>
        private NodeMiniplan FinalizarIteracion(string campoIteracion)
        {
            return _miniplan.nodos.FirstOrDefault(n => {return n.tipoNodoFuncional.Equals("ITERACION") && n.campoIteracion.Equals(campoIteracion); });
        }

        /// <summary>
        /// Finds the matching FIN_ITERACION node. It removes the counter, so entering the loop
        /// again starts at index 0, and removes the current item variable.
        /// </summary>
        private NodeMiniplan InterrumpirIteracion(string nombreNodo, string campoIteracion)
        {
            NodeMiniplan nodo = _miniplan.nodos.FirstOrDefault(n => {return n.tipoNodoFuncional.Equals("FIN_ITERACION") && n.campoIteracion.Equals(campoIteracion); });
            _iteraciones.Remove(campoIteracion);
            _contexto.contextoOutput.Remove(nombreNodo);
            return nodo;
        }

        /// <summary>
        /// Wraps parameter fields in a connection transformer so parameters and conditions share
        /// the same evaluation path.
        /// </summary>
        private object EvaluarTransformador(string tipoDatoPrimitivo, string formula, string tipoTransformacion, string valorOrigen, string valorDestino)
        {
            TransformadorMiniplanConexion transformador = new TransformadorMiniplanConexion
            {
                formula = formula,
                tipoTransformacion = tipoTransformacion,
                valorOrigen = valorOrigen,
                valorDestino = valorDestino,
                tipoDatoPrimitivo = tipoDatoPrimitivo
            };

            return EvaluarTransformadorCondicion(transformador);
        }

        /// <summary>
        /// A null token marks the flow as finished: ProcesarOperacion deletes the cached context
        /// instead of saving it, and the response carries no token.
        /// </summary>
        private void RemoveToken()
        {
            if (!string.IsNullOrEmpty(_token))
            {
                _token = null;
            }
        }
    }
}
