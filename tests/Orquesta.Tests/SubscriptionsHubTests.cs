using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Orquesta.Hub;
using Xunit;

namespace Orquesta.Tests
{
    [Collection("Orquesta")]
    public class SubscriptionsHubTests
    {
        private readonly Orquestador _orquestador;

        public SubscriptionsHubTests(Orquestador orquestador)
        {
            _orquestador = orquestador;
        }

        // The example operation monitors its GET of clientes/ID as "Cuenta" for the caller's user and cacheToken.
        private async Task Operacion(int idUsuario, string cacheToken)
        {
            await _orquestador.Cambiar($"clientes/{idUsuario}", new { nombre = "ana", saldo = 1 });
            await _orquestador.Operacion(idUsuario, cacheToken, new { operacion = "movimiento", data = new { idCliente = idUsuario } });
        }

        private async Task<(HubConnection hub, BlockingCollection<string> mensajes)> Suscribir(int idUsuario, string cacheToken)
        {
            var hub = _orquestador.Hub(_orquestador.Token(idUsuario, cacheToken));
            var mensajes = new BlockingCollection<string>();
            hub.On<JsonElement>("response", r => mensajes.Add(r.GetProperty("monitor").GetString()!));
            await hub.StartAsync();
            await hub.InvokeAsync("Subscribe", "Cuenta");
            return (hub, mensajes);
        }

        [Fact]
        public async Task ASubscriberIsToldWhenTheMonitoredAnswerChanges()
        {
            await Operacion(21, "h1");
            var (hub, mensajes) = await Suscribir(21, "h1");
            Assert.False(mensajes.TryTake(out _, 1500));

            await _orquestador.Cambiar("clientes/21", new { nombre = "ana", saldo = 2 });
            Assert.True(mensajes.TryTake(out var monitor, 5000));
            Assert.Equal("Cuenta", monitor);
            await hub.DisposeAsync();
        }

        [Fact]
        public async Task AnUnsubscribedConnectionIsToldNothing()
        {
            await Operacion(22, "h2");
            var (hub, mensajes) = await Suscribir(22, "h2");
            await hub.InvokeAsync("Unsubscribe", "Cuenta");
            Assert.False(SubscriptionsHub.Monitores.ContainsKey("Cuenta|22|h2|10"));

            await _orquestador.Cambiar("clientes/22", new { nombre = "ana", saldo = 2 });
            Assert.False(mensajes.TryTake(out _, 1500));
            await hub.DisposeAsync();
        }

        [Fact]
        public async Task ASubscribeAfterADisconnectRestoresTheMonitorWithItsLastResponse()
        {
            await Operacion(23, "h3");
            var (hub, _) = await Suscribir(23, "h3");
            await hub.DisposeAsync();
            for (int i = 0; i < 50 && !SubscriptionsHub.MonitoresDesconectados.ContainsKey("Cuenta|23|h3|10"); i++)
                await Task.Delay(100);
            Assert.False(SubscriptionsHub.Monitores.ContainsKey("Cuenta|23|h3|10"));

            await _orquestador.Cambiar("clientes/23", new { nombre = "ana", saldo = 2 });
            var (otro, mensajes) = await Suscribir(23, "h3");
            Assert.True(mensajes.TryTake(out var monitor, 5000));
            Assert.Equal("Cuenta", monitor);
            await otro.DisposeAsync();
        }

        [Fact]
        public async Task ASubscribeWithoutATokenFails()
        {
            var hub = _orquestador.Hub(null);
            await hub.StartAsync();
            int conexiones = SubscriptionsHub.ConnectionPool.Count;
            await Assert.ThrowsAsync<HubException>(() => hub.InvokeAsync("Subscribe", "Cuenta"));
            Assert.Equal(conexiones, SubscriptionsHub.ConnectionPool.Count);
            await hub.DisposeAsync();
        }
    }
}
