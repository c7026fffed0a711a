using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Orquesta.BusinessLogic;

namespace Orquesta.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class OrquestaController : ControllerBase
    {
        private readonly IOrquestaAction _orquestaAction;
        private readonly ICache _cache;

        public OrquestaController(IOrquestaAction orquestaAction, ICache cache)
        {
            _orquestaAction = orquestaAction;
            _cache = cache;
        }

        [HttpPost]
        public async Task<object> Post([FromBody] JObject body)
        {
            // Starts the operation by name, or continues it with the token and the screen's data:
            // {"operacion": ..., "token": ..., "data": {...}}
            int idUsuario = Convert.ToInt32(User.FindFirst(ClaimTypes.UserData)?.Value);
            int idRol = Convert.ToInt32(User.FindFirst(ClaimTypes.Role)?.Value);
            string cacheToken = User.FindFirst("cacheToken")?.Value ?? "";
            string jwt = Request.Headers.Authorization.ToString().Replace("Bearer ", "");
            return Ok(await _orquestaAction.ProcesarOperacion(_cache, cacheToken, (string)body["operacion"], idUsuario, idRol, (string)body["token"], body["data"] as JObject, jwt));
        }
    }
}
