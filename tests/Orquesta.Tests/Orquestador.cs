using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Orquesta.Tests
{
    /// <summary>
    /// The back end as Program.cs builds it, over the gateway stand-in on loopback serving the test data.
    /// One for all tests: the back end keeps the gateway's address and its monitors in static state.
    /// </summary>
    public class Orquestador : WebApplicationFactory<Program>
    {
        private readonly WebApplication _gateway;
        public readonly HttpClient Gateway;

        public Orquestador()
        {
            _gateway = global::Gateway.Build(new[] { "--urls", "http://127.0.0.1:0", "--data", Path.Combine(AppContext.BaseDirectory, "data") });
            _gateway.StartAsync().Wait();
            Gateway = new HttpClient { BaseAddress = new Uri(_gateway.Urls.First()) };
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("KrakenD:Url", Gateway.BaseAddress!.ToString());
            builder.UseSetting("Monitores:IntervaloMilisegundos", "100");
        }

        public string Token(int idUsuario, string cacheToken)
        {
            return SignIn.Token(Services.GetRequiredService<IConfiguration>()["Jwt:Key"]!, idUsuario, 1, cacheToken);
        }

        public async Task<JObject> Operacion(int idUsuario, string cacheToken, object cuerpo)
        {
            var cliente = CreateClient();
            cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(idUsuario, cacheToken));
            var respuesta = await cliente.PostAsync("api/Orquesta", new StringContent(JsonConvert.SerializeObject(cuerpo), Encoding.UTF8, "application/json"));
            return JObject.Parse(await respuesta.Content.ReadAsStringAsync());
        }

        public async Task<JObject> Documento(string path) => JObject.Parse(await Gateway.GetStringAsync(path));

        public Task Cambiar(string path, object value) => Gateway.PutAsync(path, new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json"));

        public HubConnection Hub(string? token)
        {
            return new HubConnectionBuilder().WithUrl(new Uri(Server.BaseAddress, "hub/subscriptions"), o =>
            {
                o.HttpMessageHandlerFactory = _ => Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
                if (token != null)
                    o.AccessTokenProvider = () => Task.FromResult<string?>(token);
            }).Build();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _gateway.StopAsync().Wait();
        }
    }

    [CollectionDefinition("Orquesta")]
    public class OrquestaCollection : ICollectionFixture<Orquestador>
    {
    }
}
