using Newtonsoft.Json.Linq;
using Xunit;

namespace Orquesta.Tests
{
    [Collection("Orquesta")]
    public class OperacionTests
    {
        private readonly Orquestador _orquestador;

        public OperacionTests(Orquestador orquestador)
        {
            _orquestador = orquestador;
        }

        [Fact]
        public async Task StartsByNameAndContinuesWithTheTokenToTheEnd()
        {
            var pantalla = await _orquestador.Operacion(7, "op", new { operacion = "movimiento", data = new { idCliente = 1 } });
            Assert.Equal("DatosCliente", (string)pantalla["data"]!["template"]!);
            Assert.Equal("Ana lópez", (string)pantalla["data"]!["nombre"]!);
            Assert.Equal(1500, (int)pantalla["data"]!["saldo"]!);

            var fin = await _orquestador.Operacion(7, "op", new { operacion = "movimiento", token = (string)pantalla["token"]!, data = new { monto = 200 } });
            Assert.Equal("Confirmacion", (string)fin["data"]!["template"]!);
            Assert.Equal(1300, (int)fin["data"]!["saldo"]!);
            Assert.Equal(JTokenType.Null, fin["token"]!.Type);
            var movimiento = await _orquestador.Documento("movimientos/1");
            Assert.Equal("REGISTRAR_MOVIMIENTO", (string)movimiento["value"]!["header"]!["primitiva"]!);
            Assert.Equal(200, (int)movimiento["value"]!["body"]!["monto"]!);
        }

        [Fact]
        public async Task AConditionalConnectionPicksItsBranchAndAStaleOrUnknownOperationIsRefused()
        {
            var pantalla = await _orquestador.Operacion(7, "cond", new { operacion = "movimiento", data = new { idCliente = 1 } });
            var rechazo = await _orquestador.Operacion(7, "cond", new { operacion = "movimiento", token = (string)pantalla["token"]!, data = new { monto = 5000 } });
            Assert.Equal("SaldoInsuficiente", (string)rechazo["data"]!["template"]!);

            var vencida = await _orquestador.Operacion(7, "cond", new { operacion = "movimiento", token = (string)pantalla["token"]!, data = new { monto = 5 } });
            Assert.Equal("Error - 110", (string)vencida["titulo"]!);
            var desconocida = await _orquestador.Operacion(7, "cond", new { operacion = "noExiste" });
            Assert.Equal("Error - 100", (string)desconocida["titulo"]!);
        }

        [Fact]
        public async Task TransformationsFillTheScreensData()
        {
            var data = (await _orquestador.Operacion(7, "tr", new
            {
                operacion = "transformaciones",
                data = new { nombre = "Ana \"la\"", apellido = "lÓpez", importe = 1.5, activo = true, estado = "B", items = new[] { new { nombre = "a" }, new { nombre = "b" } } }
            }))["data"]!;
            Assert.Equal("Ana \"la\" lÓpez", (string)data["texto"]!);
            Assert.Equal(3.0, (double)data["numero"]!);
            Assert.False((bool)data["logico"]!);
            Assert.Equal("b", (string)data["indice"]!);
            Assert.True((bool)data["nulo"]!);
            Assert.Equal("Baja", (string)data["reemplazo"]!);
            Assert.Equal("LÓPEZ", (string)data["mayusculas"]!);
            Assert.Equal("lópez", (string)data["minusculas"]!);
            Assert.Equal("López", (string)data["capitalizado"]!);
            Assert.Equal("medio", (string)data["condicion"]!);
            Assert.Equal("data:image/png;base64,iVBORw0KGgo=", (string)data["imagen"]!);
        }

        [Fact]
        public async Task AScreenWithAnArrayTemplateShownAgainInALaterStepKeepsItsItem()
        {
            var pantalla = await _orquestador.Operacion(7, "carrito", new { operacion = "carrito", data = new { id = 5 } });
            var otraVez = await _orquestador.Operacion(7, "carrito", new { operacion = "carrito", token = (string)pantalla["token"]!, data = new { } });
            Assert.Equal("Carrito", (string)otraVez["data"]!["template"]!);
            Assert.Equal(5, (int)otraVez["data"]!["items"]!.Single()["id"]!);
        }

        [Fact]
        public async Task AnIterationRunsItsScriptForEachItem()
        {
            var resultado = await _orquestador.Operacion(7, "it", new { operacion = "iteracion" });
            Assert.Equal(10, (int)resultado["data"]!["total"]!);
        }

        [Fact]
        public async Task AFailureUndoesTheDonePrimitives()
        {
            var error = await _orquestador.Operacion(7, "undo", new { operacion = "deshacer" });
            Assert.Equal("Error 500", (string)error["titulo"]!);
            var cuenta = await _orquestador.Documento("cuentas/9");
            Assert.Equal("BORRAR_CUENTA", (string)cuenta["value"]!["header"]!["primitiva"]!);
        }

        [Fact]
        public async Task AnErrorAnswerOfTheGatewayTakesTheErrorConnection()
        {
            var resultado = await _orquestador.Operacion(7, "err", new { operacion = "error" });
            Assert.Equal("Error", (string)resultado["data"]!["template"]!);
        }

        [Fact]
        public async Task AnOperationEndingOnAPrimitiveSendsItWithoutTheUnsetArrayItemAndIsNotUndone()
        {
            var resultado = await _orquestador.Operacion(7, "lista", new { operacion = "lista" });
            Assert.Equal(JTokenType.Null, resultado["data"]!.Type);
            var lista = (await _orquestador.Documento("listas/1"))["value"]!;
            Assert.Equal("ALTA_LISTA", (string)lista["header"]!["primitiva"]!);
            Assert.Equal(1, lista["body"]!["items"]!.Count());
            Assert.Equal(1, (int)lista["body"]!["otro"]!["x"]!);
        }

        [Fact]
        public async Task ServerVariablesAreKeptForTheCacheToken()
        {
            var variables = new[] { new { context = "pref", variable = "moneda", data = "USD" } };
            var primera = (await _orquestador.Operacion(7, "var", new { operacion = "variables", data = new { variables } }))["data"]!;
            Assert.Null(primera["_server_variables"]);
            Assert.Equal(JTokenType.Null, primera["moneda"]!.Type);

            var segunda = await _orquestador.Operacion(7, "var", new { operacion = "variables", data = new { variables = new object[0] } });
            Assert.Equal("USD", (string)segunda["data"]!["moneda"]!);
            var otroToken = await _orquestador.Operacion(7, "otro", new { operacion = "variables", data = new { variables = new object[0] } });
            Assert.Equal(JTokenType.Null, otroToken["data"]!["moneda"]!.Type);
        }

        [Fact]
        public async Task APrimitiveIsAskedAgainUntilItsConditionHolds()
        {
            var operacion = _orquestador.Operacion(7, "re", new { operacion = "reintento" });
            await Task.Delay(300);
            await _orquestador.Cambiar("estados/1", "LISTO");
            Assert.Equal("LISTO", (string)(await operacion)["data"]!["estado"]!);
        }
    }
}
