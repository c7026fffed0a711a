using Newtonsoft.Json.Linq;
using Xunit;

namespace Orquesta.Tests
{
    [Collection("Orquesta")]
    public class MaxTemplateTests
    {
        private readonly Orquestador _orquestador;

        public MaxTemplateTests(Orquestador orquestador)
        {
            _orquestador = orquestador;
        }

        [Fact]
        public async Task AnswersTheGatewaysLatestTemplateDate()
        {
            var cliente = _orquestador.CreateClient();
            Assert.Equal(new DateTime(2026, 12, 1, 10, 30, 0), (DateTime)JObject.Parse(await cliente.GetStringAsync("api/MaxTemplate"))["value"]!);

            await _orquestador.Cambiar("maxtemplate", new { fechaModificacion = "2026-12-12T08:00:00" });
            Assert.Equal(new DateTime(2026, 12, 12, 8, 0, 0), (DateTime)JObject.Parse(await cliente.GetStringAsync("api/MaxTemplate"))["value"]!);
        }
    }
}
