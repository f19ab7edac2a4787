using Leader.Services;
using Microsoft.Extensions.Configuration;

namespace LeaderApiServer.Tests;

public class ProgramTests
{
    [Fact]
    public async Task Serves_the_swagger_document_with_its_title_and_the_api_key_scheme()
    {
        using var app = TestApp.Start();
        var doc = JObject.Parse(await app.CreateClient().GetStringAsync("/swagger/v1/swagger.json"));
        Assert.Equal("LeaderApiServer", (string?)doc["info"]?["title"]);
        Assert.Equal("apiKey", (string?)doc["components"]?["securitySchemes"]?["ApiKey"]?["type"]);
    }

    [Fact]
    public void Settings_map_to_section_and_key_fall_back_to_their_default_and_are_written_back()
    {
        using var app = TestApp.Start("Robot:Port=7000", "Logs:LogPath=mylogs");
        var config = app.Get<IConfiguration>();
        var robot = app.Get<RobotSocketService>();
        var logs = app.Get<LogImportService>();
        var telemetry = app.Get<Leader.Services.TelemetryClient>();

        Assert.Equal(7000, robot.Port);
        Assert.Equal("mylogs", logs.LogPath);
        Assert.Equal("127.0.0.1", robot.IPAddress);
        Assert.True(robot.RequireBCBInstance);
        Assert.Null(telemetry.MachineKey);

        robot.RelayPort = 6100;
        Assert.Equal("6100", config["Robot:RelayPort"]);
        Assert.Equal(6100, robot.RelayPort);

        // the caller's member name as the key
        telemetry.ApiUrl = "http://127.0.0.1:1/";
        Assert.Equal("http://127.0.0.1:1/", config["Telemetry:ApiUrl"]);
        Assert.False(telemetry.Enabled);
    }
}
