using System.Data.SQLite;
using Dapper;
using Leader.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Testing;

namespace LeaderApiServer.Tests;

public sealed class LogImportServiceTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("logs").FullName;
    string Logs => Path.Combine(_dir, "logs");
    string Db => Path.Combine(_dir, "Log.db");

    WebApplicationFactory<Program>? _app;

    public LogImportServiceTests() => Directory.CreateDirectory(Logs);

    public void Dispose()
    {
        // the import goes on with the process: turn it off and let its scan end first
        var app = _app!;
        app.Get<LogImportService>().AutoImportLog_Active = false;
        Thread.Sleep(1000);
        app.Dispose();
        Directory.Delete(_dir, true);
    }

    static string Line(int second, string message, string level = "Information")
        => $"{{\"@t\":\"2026-01-01T00:00:{second:00}.000Z\",\"@mt\":\"{message}\",\"@l\":\"{level}\",\"SourceContext\":\"Robot\",\"Step\":{second}}}";

    void Start()
        => _app = TestApp.Start(s => s.AddFakeLogging(), $"Logs:LogPath={Logs}", $"Logs:LogFileName={Db}", "Logs:StartupDelay=0", "Logs:ScanInterval=200", "Logs:AutoImportLog_Active=true");

    long Count()
    {
        using var db = new SQLiteConnection($"Data Source={Db}");
        return db.ExecuteScalar<long>("SELECT COUNT(*) FROM Logs");
    }

    [Fact]
    public async Task Imports_each_line_of_each_file_once_and_lines_appended_later()
    {
        File.WriteAllLines(Path.Combine(Logs, "a.json"), [Line(1, "start"), Line(2, "moved {Step}"), Line(3, "stop", "Warning"), Line(3, "stopped")]);
        File.WriteAllLines(Path.Combine(Logs, "b.json"), [Line(11, "one"), Line(12, "two")]);
        // a file of the same name in a sub-folder is a file of its own
        Directory.CreateDirectory(Path.Combine(Logs, "sub"));
        File.WriteAllLines(Path.Combine(Logs, "sub", "a.json"), [Line(13, "sub")]);
        Start();
        await TestApp.Until(() => Count() == 7);

        using (var db = new SQLiteConnection($"Data Source={Db}"))
        {
            var row = db.QuerySingle("SELECT * FROM Logs WHERE Message = 'moved {Step}'");
            Assert.Equal(new DateTimeOffset(2026, 1, 1, 0, 0, 2, TimeSpan.Zero).ToUnixTimeMilliseconds(), (long)row.Timestamp);
            Assert.Equal(("a.json", "Information", "Robot"), ((string)row.LogFile, (string)row.Level, (string)row.SourceContext));
            Assert.Equal(2, (int)JObject.Parse((string)row.Data)["Step"]!);
            Assert.Equal(3, db.ExecuteScalar<long>("SELECT COUNT(*) FROM LogsImport"));
        }

        File.AppendAllLines(Path.Combine(Logs, "a.json"), [Line(4, "again")]);
        await TestApp.Until(() => Count() == 8);
        await Task.Delay(1000);
        Assert.Equal(8, Count());
        using var db2 = new SQLiteConnection($"Data Source={Db}");
        Assert.Equal(new FileInfo(Path.Combine(Logs, "a.json")).Length, db2.ExecuteScalar<long>("SELECT Length FROM LogsImport WHERE FileName = 'a.json'"));
    }

    [Fact]
    public async Task A_line_that_is_not_JSON_does_not_stop_the_other_files()
    {
        File.WriteAllLines(Path.Combine(Logs, "a.json"), [Line(21, "before"), "not json", Line(22, "after")]);
        File.WriteAllLines(Path.Combine(Logs, "b.json"), [Line(31, "one"), Line(32, "two")]);
        Start();
        await TestApp.Until(() => Count() == 3);

        using var db = new SQLiteConnection($"Data Source={Db}");
        Assert.Equal(["before", "one", "two"], db.Query<string>("SELECT Message FROM Logs ORDER BY Timestamp"));
        await TestApp.Until(() => _app!.Services.GetFakeLogCollector().GetSnapshot().Any(l => l.Message.StartsWith("a.json: ")));
    }

    [Fact]
    public async Task A_line_met_while_another_thread_holds_the_lock_is_imported_later()
    {
        Start();
        var import = _app!.Get<LogImportService>();
        // the third line is long enough to be read after the lock is let go
        File.WriteAllLines(Path.Combine(Logs, "a.json"), [Line(41, "one"), Line(42, "two"), Line(43, "three")[..^1] + $",\"Big\":\"{new string('x', 1000000)}\"}}", Line(44, "four")]);
        SpinWait.SpinUntil(() => import.ImportLog_Message == "a.json 1", 20000);
        lock (import.Sync)
            SpinWait.SpinUntil(() => import.ImportLog_Message == "a.json 3", 500);
        await TestApp.Until(() => Count() == 4);
    }
}
