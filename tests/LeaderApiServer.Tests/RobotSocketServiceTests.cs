using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Leader.Protocol_SS;
using Leader.Services;

namespace LeaderApiServer.Tests;

/// <summary> Runs the stand-in robot controller program (stubs/Project1) on a free port. </summary>
public sealed class Project1Fixture : IDisposable
{
    public readonly int Port = TestApp.FreePort();
    readonly Process _process;

    public Project1Fixture()
    {
        // tests/LeaderApiServer.Tests/bin/<configuration>/<framework>/ -> stubs/Project1/bin/<configuration>/<framework>/Project1
        var dir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var root = dir.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var exe = Path.Combine(root, "stubs", "Project1", "bin", dir.Parent.Name, dir.Name, "Project1");
        _process = Process.Start(new ProcessStartInfo(exe, $"{Port} 1.2.3") { RedirectStandardOutput = true })!;
        _process.StandardOutput.ReadLine(); // listening
        _ = _process.StandardOutput.ReadToEndAsync();
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

public class RobotSocketServiceTests : IClassFixture<Project1Fixture>
{
    readonly Project1Fixture _robot;
    public RobotSocketServiceTests(Project1Fixture robot) => _robot = robot;

    static byte[] VersionRequest => [0x02, 0, 0, 0, 0x9C, 0xCC];

    [Fact]
    public async Task Asks_the_robot_its_version_and_relays_frames_both_ways()
    {
        var relayPort = TestApp.FreePort();
        using var app = TestApp.Start($"Robot:Port={_robot.Port}", $"Robot:RelayPort={relayPort}");
        var robot = app.Get<RobotSocketService>();
        await TestApp.Until(() => robot.IsConnected);
        Assert.Equal("Connected", robot.StateMessage);

        var v = await robot.ApiVersionAsync();
        Assert.Equal((1, 2, 3), (v.major, v.minor, v.revision));
        v = robot.ApiVersion();
        Assert.Equal((1, 2, 3), (v.major, v.minor, v.revision));

        using var relay = new TcpClient();
        await relay.ConnectAsync(IPAddress.Loopback, relayPort);
        await TestApp.Until(() => robot.RelaySessions.Length == 1);
        await relay.GetStream().WriteAsync(VersionRequest);
        var reply = new byte[9];
        await relay.GetStream().ReadExactlyAsync(reply);
        Assert.Equal("02000003010203FDF4", Convert.ToHexString(reply));

        // that reply came while nothing waited: it is no reply to a later request
        await Task.Delay(200);
        var ex = await Assert.ThrowsAsync<HttpStatusCodeException>(() => robot.SendAsync([0x02, 9, 0, 0, 0, 0], (w, sot) => sot.MI == 0, 500));
        Assert.Equal(HttpStatusCode.RequestTimeout, ex.StatusCode);
    }

    [Fact]
    public async Task A_request_that_the_robot_does_not_answer_times_out()
    {
        using var app = TestApp.Start($"Robot:Port={_robot.Port}");
        var robot = app.Get<RobotSocketService>();
        await TestApp.Until(() => robot.IsConnected);

        byte[] unknown = [0x02, 9, 0, 0, 0, 0];
        var ex = await Assert.ThrowsAsync<HttpStatusCodeException>(() => robot.SendAsync(unknown, (w, sot) => sot.MI == 9, 500));
        Assert.Equal(HttpStatusCode.RequestTimeout, ex.StatusCode);
    }

    [Fact]
    public async Task A_reply_whose_header_comes_in_pieces_is_read_whole_and_one_with_a_wrong_CRC_is_a_CRC_error_when_verified()
    {
        // a robot whose first reply's header comes in two segments and whose second reply carries a wrong CRC
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var request = new byte[6];
            await client.GetStream().ReadExactlyAsync(request);
            await client.GetStream().WriteAsync(new byte[] { 0x02, 0 });
            await Task.Delay(200);
            await client.GetStream().WriteAsync(new byte[] { 0, 3, 1, 2, 3, 0xFD, 0xF4 });
            await client.GetStream().ReadExactlyAsync(request);
            await client.GetStream().WriteAsync(new byte[] { 0x02, 0, 0, 3, 1, 2, 3, 0, 0 });
            await Task.Delay(5000);
        });
        using var app = TestApp.Start($"Robot:Port={((IPEndPoint)listener.LocalEndpoint).Port}", "Robot:RequireBCBInstance=false");
        var robot = app.Get<RobotSocketService>();
        await TestApp.Until(() => robot.IsConnected);

        var v = await robot.ApiVersionAsync();
        Assert.Equal((1, 2, 3), (v.major, v.minor, v.revision));
        var ex = await Assert.ThrowsAsync<HttpStatusCodeException>(() => robot.SendAsync(VersionRequest, (w, sot) => sot.MI == 0, 5000, verifyCRC: true));
        Assert.Equal(HttpStatusCode.InternalServerError, ex.StatusCode);
        listener.Stop();
    }

    [Fact]
    public unsafe void Frames_are_checked_by_CRC_16_CCITT_FALSE_and_their_length()
    {
        fixed (byte* check = Encoding.ASCII.GetBytes("123456789"))
            Assert.Equal(0x29B1, Util.CRC(check, 9));
        Assert.Equal(0xCC9C, Util.CRC(VersionRequest));

        Assert.True(Util.ValidPacket(VersionRequest));
        Assert.True(Util.ValidPacket([0x02, 0, 0, 3, 1, 2, 3, 0xFD, 0xF4]));
        Assert.False(Util.ValidPacket([0x02, 0, 0, 3, 1, 2, 0xFD, 0xF4]));
        Assert.False(Util.ValidPacket([0x03, 0, 0, 0, 0x9C, 0xCC]));
    }
}
