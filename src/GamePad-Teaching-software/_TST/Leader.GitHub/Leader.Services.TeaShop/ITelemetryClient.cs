/*
 * Contract for a telemetry client whose single operation runs an asynchronous WebSocket procedure.
 */
using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Leader.Services.Abstractions;

interface ITelemetryClient
{
    Task WebSocketProc();
}
