/*
 * Registers a telemetry client as a singleton and starts its WebSocket loop in the background once
 * the application is built.
 */
using Leader.Services;
using Leader.Services.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System.Net.WebSockets;
using System.Threading.Tasks;


namespace Microsoft.Extensions.DependencyInjection
{
    public static class TelemetryWebSocketExtensions
    {
        public static IServiceCollection AddTelemetryClient<T>(this IServiceCollection services) where T : Leader.Services.Abstractions.TelemetryClient
        {
            // T is resolved through the ITelemetryClient registration, so both resolve to one
            // instance. The cast gives null if ITelemetryClient is bound to some other type.
            return services.AddSingleton<ITelemetryClient, T>()
                           .AddSingleton<T>(c => c.GetService<ITelemetryClient>() as T);
        }

        public static IApplicationBuilder StartTelemetryClient(this IApplicationBuilder app)
        {
            var client = app.ApplicationServices.GetService<ITelemetryClient>();
            // Without a registered client nothing happens. Otherwise WebSocketProc runs on the
            // thread pool and is not awaited.
            if (client != null)
                Task.Run(client.WebSocketProc);
            return app;
        }
    }
}
