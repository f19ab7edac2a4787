using System.Data.SQLite;
using System.Globalization;
using Dapper;
using Leader.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using static Microsoft.Extensions.DependencyInjection.ViewLangExtensions;

namespace LeaderApiServer.Tests;

/// <summary> The program with rows put into its copy of Resources.resdb while RobotResources loads them, then taken out again. </summary>
public sealed class ResourcesFixture : IDisposable
{
    public readonly WebApplicationFactory<Program> App;
    public readonly RobotResources Resources;

    public ResourcesFixture()
    {
        using var db = new SQLiteConnection($"Data Source={Path.Combine(AppContext.BaseDirectory, "Data", "Resources.resdb")}");
        db.Execute("INSERT INTO RegName (Model, SubModel, RegName, LCID, Description) VALUES ('M', @SubModel, @RegName, @LCID, @Description)",
        new[]
        {
            new { SubModel = 1, RegName = "R1", LCID = 0, Description = "Speed" },
            new { SubModel = 1, RegName = "R1", LCID = 17, Description = "速度" },
            new { SubModel = 2, RegName = "R2", LCID = 0, Description = "Torque" },
            new { SubModel = 2, RegName = "R2", LCID = 17, Description = "トルク" },
        });
        db.Execute("INSERT INTO Lang (Path, Name, LCID, Text) VALUES ('/App/Page', @Name, 0, @Text)",
            new[] { new { Name = "Save", Text = "Save (built-in)" }, new { Name = "Open", Text = "Open (built-in)" } });
        try
        {
            App = TestApp.Start(s => s.AddSingleton<IJSRuntime, TestJS>(), "Robot:SubModel=2", "System:Languages=1041, 1033");
            Resources = App.Get<RobotResources>();
        }
        finally
        {
            db.Execute("DELETE FROM RegName WHERE Model = 'M'; DELETE FROM Lang WHERE Path = '/App/Page'");
        }
    }

    public void Dispose() => App.Dispose();
}

/// <summary> The browser's part: records the scripts it is asked to run. </summary>
class TestJS : IJSRuntime
{
    public readonly List<object?> Evaluated = [];
    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => InvokeAsync<TValue>(identifier, default, args);
    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
    {
        Evaluated.Add(args?[0]);
        return ValueTask.FromResult<TValue>(default!);
    }
}

public class RobotResourcesTests : IClassFixture<ResourcesFixture>
{
    readonly ResourcesFixture _fixture;
    public RobotResourcesTests(ResourcesFixture fixture) => _fixture = fixture;

    [Fact]
    public void Gives_the_register_names_of_a_sub_model_in_each_language()
    {
        var names = _fixture.Resources.GetRegName();
        Assert.Equal(["R2"], names.Keys);
        Assert.Equal("Torque", names["R2"].Description);

        var r1 = _fixture.Resources.GetRegName(1)["R1"];
        Assert.Equal("速度", r1.GetDescription(17));
        Assert.Equal("速度", r1.GetDescription(CultureInfo.GetCultureInfo("ja-JP")));
        Assert.Equal("Speed", r1.GetDescription(CultureInfo.GetCultureInfo("en-US")));
        Assert.Equal("Speed", r1.GetDescription(1033));
        Assert.Empty(_fixture.Resources.GetRegName(3));
    }

    [Fact]
    public void Active_languages_come_from_the_setting_or_its_default()
    {
        Assert.Equal([1041, 1033], _fixture.Resources.Languages.Actives.Select(c => c.LCID));
        Assert.Equal([1041, 1033], _fixture.Resources.Languages.Settings);
        using var app = TestApp.Start();
        Assert.Equal([1, 31748], app.Get<RobotResources>().Languages.Actives.Select(c => c.LCID));
        app.Get<RobotResources>().Languages.Settings = [1033];
        Assert.Equal([1033], app.Get<RobotResources>().Languages.Settings);
    }

    [Fact]
    public void A_written_text_is_read_back_after_a_reload()
    {
        var text = Guid.NewGuid().ToString();
        _fixture.Resources.Languages.WriteText("/Test", "Saved", 17, text);

        using var resdb = _fixture.Resources.OpenResourceDB();
        var again = new Languages_Machine(_fixture.App.Services, resdb);
        Assert.True(again.GetText("/Test", "Saved", 17, out var read));
        Assert.Equal(text, read);
    }

    [Fact]
    public void Texts_fall_back_through_the_page_its_parents_and_the_culture_to_the_default()
    {
        var languages = _fixture.Resources.Languages;
        languages.SetText("/App", "Title", 0, "Title");
        languages.SetText("/App/Page", "Title", 17, "タイトル");
        languages.SetText("/App/Page", "Save", 0, "Save (machine)");
        var view = _fixture.App.Get<IViewLang>();
        view.Path = "/App/Page";

        view.Culture = CultureInfo.GetCultureInfo("ja-JP");
        Assert.Equal("タイトル", view["Title"]);
        view.Culture = CultureInfo.GetCultureInfo("en-US");
        Assert.Equal("Title", view["Title"]);
        Assert.Equal("タイトル", view["Title", 17]);

        Assert.Equal("Save (machine)", view["Save"]);
        Assert.Equal("Open (built-in)", view["Open"]);
        Assert.Equal("Nothing", view["Nothing"]);
        Assert.Equal("Default", view["Nothing", "Default"]);

        languages.SetText("/", "Root", 0, "Root text");
        Assert.Equal("Root text", view["Root"]);
        view.Path = "/App/Page/Sub";
        Assert.Equal("Save (machine)", view["Save"]);
    }

    [Fact]
    public void Texts_set_while_others_are_read_are_all_kept()
    {
        var languages = _fixture.Resources.Languages;
        Parallel.For(0, 20000, i =>
        {
            languages.SetText("/Race/" + i % 20, "N" + i, 0, "T" + i);
            languages.GetText("/Race/" + i % 20, "N" + i / 2, null, out _);
        });
        for (var i = 0; i < 20000; i++)
            Assert.True(languages.GetText("/Race/" + i % 20, "N" + i, 0, out var text) && text == "T" + i);
    }

    [Fact]
    public async Task A_view_takes_its_path_InitLang_and_culture_from_the_page_and_sets_the_culture_cookie()
    {
        var culture = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("zh");
        try
        {
            var asked = 0;
            using var app = TestApp.Start(s => s.AddSingleton<IJSRuntime, TestJS>()
                .AddSingleton<NavigationManager>(new TestNavigation("http://localhost/", "http://localhost/App/Page?InitLang"))
                .ViewLangBasePath("/")
                .Configure<RequestLocalizationOptions>(o => o.RequestCultureProviders.Insert(0, new CustomRequestCultureProvider(c => { asked++; return Task.FromResult<ProviderCultureResult?>(null); }))));
            // the request's culture comes from the providers that the services configure
            await app.CreateClient().GetAsync("/");
            Assert.Equal(1, asked);
            var view = app.Get<IViewLang>();
            Assert.Equal("/App/Page", view.Path);
            Assert.Equal(true, view.GetType().GetField("InitLang")!.GetValue(view));
            Assert.Equal(31748, view.Culture!.LCID);

            await view.SetCulture(CultureInfo.GetCultureInfo("ja-JP"));
            Assert.Equal("document.cookie='.AspNetCore.Culture=c=ja-JP|uic=ja-JP; path=/'", Assert.Single(((TestJS)app.Get<IJSRuntime>()).Evaluated));
            Assert.Equal("ja-JP", view.Culture.Name);
            Assert.Equal(1, ((TestNavigation)app.Get<NavigationManager>()).Refreshed);
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }
}
