using Newtonsoft.Json.Linq;

namespace Orquesta.BusinessLogic
{
    public interface IOrquestaAction
    {
        Task<object> ProcesarOperacion(ICache cache, string cacheToken, string operacion, int idUsuario, int idRol, string token, JObject data, string jwt);
    }
}
