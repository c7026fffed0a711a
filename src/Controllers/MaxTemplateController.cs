/*
 * Fetches the "maxtemplate" resource through KrakenD and returns only its modification date,
 * wrapped in a MaxFechaResponse.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Orquesta.BusinessLogic;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

using Orquesta.Classes;
using Newtonsoft.Json;

namespace Orquesta.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class MaxTemplateController : ControllerBase
    {
        [HttpGet]
        public async Task<object> Get()
        {
            HttpRequestMessage request = KrakenD.NewRequest(HttpMethod.Get, "maxtemplate");
            var response= JsonConvert.DeserializeObject<dynamic>(await KrakenD.SendKrakenD(this,request));
            // The body is deserialized as dynamic, so the value.fechaModificacion path is only
            // resolved at run time, not checked at compile time.
            return Ok(new MaxFechaResponse { value = response.value.fechaModificacion });
        }
    }
}
