using Microsoft.AspNetCore.SignalR;

namespace Orquesta.Hub
{
    /// <summary>
    /// Every Monitores:IntervaloMilisegundos, polls the due monitors of each subscription in the pool and
    /// tells its connection when an answer changed.
    /// </summary>
    public class MonitorService : BackgroundService
    {
        private readonly IHubContext<SubscriptionsHub> _hubContext;
        private readonly int _intervalo;

        public MonitorService(IHubContext<SubscriptionsHub> hubContext, IConfiguration configuration)
        {
            _hubContext = hubContext;
            _intervalo = configuration.GetValue("Monitores:IntervaloMilisegundos", 1000);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                foreach (var client in SubscriptionsHub.ConnectionPool)
                {
                    try
                    {
                        SubscriptionsHub.ExecuteMonitorPadres(_hubContext, client);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Monitores: " + ex.Message);
                    }
                }
                await Task.Delay(_intervalo, stoppingToken);
            }
        }
    }
}
