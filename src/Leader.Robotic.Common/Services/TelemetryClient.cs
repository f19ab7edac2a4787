/*
 * Telemetry client that takes its configuration from the service provider and sends a LineMessage
 * command with a token and content through the base class's SendCommand. Incoming telemetry
 * handled by ReceiveMessage is ignored: the method completes immediately without using the time,
 * value or text.
 */
using Leader.Services.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace Leader.Services
{
    public class TelemetryClient : Leader.Services.Abstractions.TelemetryClient
    {
        IConfiguration _config;

        public TelemetryClient(IServiceProvider service) : base(service)
        {
            _config = service.GetService<IConfiguration<TelemetryClient>>();
        }

        #region "Telemetry SetValue, GetValue"

        protected override Task ReceiveMessage(DateTime time, object value, string text)
        {
            return Task.CompletedTask;
        }

        #endregion

        #region Commands

        public Task SendLineNotify(string token, string content) => SendCommand<Telemetry.Commands.LineMessage>(
            new Telemetry.Commands.LineMessage() { Token = token, Content = content });
        #endregion
    }
}
