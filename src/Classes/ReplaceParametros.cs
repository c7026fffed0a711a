using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Orquesta.Classes
{
    /// <summary>
    /// The gateway's tiposVariables answer.
    /// </summary>
    public class TiposVariables
    {
        public List<TipoVariable> value { get; set; } = new List<TipoVariable>();
    }

    /// <summary>
    /// A tipo of variable (TEXTO, NUMERICO, LOGICO, FECHA); comillas: its values are written quoted.
    /// </summary>
    public class TipoVariable
    {
        public string nombre { get; set; }
        public bool comillas { get; set; }
    }

    /// <summary>
    /// Fills each {{path}} of a formula or script (a context key followed by .member or [index] parts) with
    /// the value at that path in the context, written as a literal that the expression evaluator reads.
    /// </summary>
    public class ReplaceParametros
    {
        private static readonly Regex _parametro = new Regex(@"{{(\w+)((?:\.\w+|\[\d+\])*)}}");
        private static readonly Regex _parte = new Regex(@"\.(\w+)|\[(\d+)\]");
        private readonly List<TipoVariable> _tipos;

        public ReplaceParametros(List<TipoVariable> tipos)
        {
            _tipos = tipos;
        }

        public string Replace(string texto, IDictionary<string, object> contexto)
        {
            return _parametro.Replace(texto, m =>
            {
                contexto.TryGetValue(m.Groups[1].Value, out object? valor);
                foreach (Match parte in _parte.Matches(m.Groups[2].Value))
                {
                    if (parte.Groups[1].Success)
                        valor = valor is IDictionary<string, object> objeto && objeto.TryGetValue(parte.Groups[1].Value, out object? miembro) ? miembro : null;
                    else
                        valor = valor is IList<object> lista && int.Parse(parte.Groups[2].Value) < lista.Count ? lista[int.Parse(parte.Groups[2].Value)] : null;
                }
                return Literal(valor);
            });
        }

        private string Literal(object? valor)
        {
            if (valor == null)
                return "null";
            string tipo, texto;
            switch (valor)
            {
                case bool logico:
                    tipo = "LOGICO";
                    texto = logico ? "true" : "false";
                    break;
                case sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal:
                    tipo = "NUMERICO";
                    texto = Convert.ToString(valor, CultureInfo.InvariantCulture)!;
                    break;
                case DateTime fecha:
                    tipo = "FECHA";
                    texto = fecha.ToString("o");
                    break;
                case string cadena:
                    tipo = "TEXTO";
                    texto = cadena;
                    break;
                default:
                    tipo = "TEXTO";
                    texto = JsonConvert.SerializeObject(valor);
                    break;
            }
            bool comillas = _tipos.FirstOrDefault(t => t.nombre == tipo)?.comillas ?? true;
            return comillas ? JsonConvert.ToString(texto) : texto;
        }
    }
}
