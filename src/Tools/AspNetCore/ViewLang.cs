/*
 * Looks up localized UI text by page path, text name and culture, and ties culture selection into
 * ASP.NET Core request localization. Texts live in two in-memory trees of LangPage nodes, one node
 * per path segment. Each node maps a text name to a LangDic from LCID to text. The built-in tree
 * is loaded from a supplied resource database and the machine tree from the config SQLite
 * database, which Languages_Machine also writes back to. ViewLang takes its path from the base
 * path plus the current URL and its culture from the request, and its indexers query Languages,
 * which tries the machine tree before the built-in one.
 */
using Dapper;
using Leader.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ViewLangExtensions
    {
        /// <summary>
        /// Maps LCID to text. Key 0 exists in every instance, starts as null and acts as the
        /// culture-neutral fallback.
        /// </summary>
        class LangDic : Dictionary<int, string>
        {
            public LangDic()
            {
                this[0] = null;
            }

            /// <summary>
            /// Tries the exact LCID, then the cultures that Parent() yields for it. An LCID that
            /// CultureInfo does not know throws; the exception is caught and the result is false.
            /// </summary>
            public bool GetText(int? lcid, out string text)
            {
                try
                {
                    if (lcid.HasValue)
                    {
                        if (TryGetValue(lcid.Value, out text))
                            return true;
                        if (GetText(CultureInfo.GetCultureInfo(lcid.Value), out text))
                            return true;
                    }
                }
                catch { }
                text = null;
                return false;
            }

            public bool GetText(CultureInfo culture, out string text)
            {
                if (culture != null)
                {
                    foreach (var t in culture.Parent())
                    {
                        if (TryGetValue(t.LCID, out text))
                            return true;
                    }
                }
                text = null;
                return false;
            }

            /// <summary>
            /// Order is the explicit lcid and its cultures, then the view's culture chain, then key
            /// 0. Only this last step rejects a null or empty text, so a stored empty text found by
            /// an earlier step still counts as found.
            /// </summary>
            public bool TryGetText(int? lcid, CultureInfo culture, out string text)
            {
                if (GetText(lcid, out text))
                    return true;
                if (GetText(culture, out text))
                    return true;
                return TryGetValue(0, out text) && !string.IsNullOrEmpty(text);
            }
        }

        /// <summary>
        /// Caches split results by raw path, compared case-insensitively. Entries are never
        /// removed, and the returned arrays are shared, so callers must not modify them.
        /// </summary>
        static Dictionary<string, string[]> _split_path = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        [DebuggerStepThrough]
        static string[] split_path(string path)
        {
            path = path ?? "";
            lock (_split_path)
            {
                if (_split_path.TryGetValue(path, out var r))  return r;
                var normalized = path;
                // A path that already starts with a slash and has no trailing or double slash
                // skips the rebuild.
                if (!path.StartsWith('/') || path.EndsWith('/') || path.Contains("//"))
                {
                    var sb = new StringBuilder(path);
                    sb.Replace("//", "/");
                    int i;
                    while (sb.Length > 0 && sb[i = sb.Length - 1] == '/') sb.Remove(i, 1);
                    if (sb.Length == 0)
                        sb.Insert(0, '/');
                    else if (sb[0] != '/')
                        sb.Insert(0, '/');
                    normalized = sb.ToString();
                }
                // Element 0 is always empty because the normalized path starts with a slash, which
                // is why callers begin at index 1. For example, "a/b/" becomes "/a/b" and splits
                // to "", "a", "b"; null, "" and "/" each give a single empty segment.
                return _split_path[path] = normalized.TrimEnd('/').Split('/');
            }
        }

        /// <summary>
        /// A node of the path tree: its own entries map text names to LangDic, and Childs holds the
        /// nodes for the next path segment.
        /// </summary>
        [DebuggerDisplay("{Path}")]
        class LangPage : Dictionary<string, LangDic>
        {
            public LangPage() : base(StringComparer.OrdinalIgnoreCase) { }
            private LangPage(LangPage parent, string name) : base(StringComparer.OrdinalIgnoreCase)
            {
                Parent = parent;
                Name = name;
            }

            public string Path
            {
                get
                {
                    if (Parent == null) return "/";
                    // The root reports "/", its children "/name", and deeper nodes join with a
                    // slash, for example "/a/b".
                    return Parent?.Path + (Parent.Parent == null ? "" : "/") + Name;
                }
            }


            public Dictionary<string, LangPage> Childs = new Dictionary<string, LangPage>(StringComparer.OrdinalIgnoreCase);
            public string Name { get; }
            public LangPage Parent { get; }

            /// <summary>
            /// Walks p from index down the tree. With init, missing nodes are created, so the node
            /// for the full path is returned. Without init, the walk stops at the deepest existing
            /// node: looking up /a/b/c when only /a exists returns /a. The result is never null.
            /// </summary>
            public LangPage GetChild(string[] p, int index, bool init)
            {
                if(index < p.Length)
                {
                    var name = p[index];
                    if(!Childs.TryGetValue(name, out var c))
                    {
                        if (init)
                            Childs[name] = c = new LangPage(this, name);
                    }
                    return c?.GetChild(p, index + 1, init) ?? this;
                }
                return this;
            }
        }

        [TableName("Lang")]
        [DebuggerDisplay("{Path}:{Name}")]
        public class LangRow
        {
            public int Id { get; set; }
            public string Path { get; set; }
            public string Name { get; set; }
            public int LCID { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// Holds both text trees; each tree is locked on its root for every read and write.
        /// </summary>
        public abstract class Languages
        {
            LangPage builtInRoot = new LangPage();
            LangPage machineRoot = new LangPage(); //database


            IConfiguration config;
            [AppSetting(SectionName = "System", Key = "Languages")]
            [DefaultValue("1, 31748")]
            public int[] Settings 
            {
                get
                {
                    // Reads the comma-separated LCID list from config and reparses it only when
                    // Exchange reports text different from the current value. Entries for which
                    // ToInt32 returns false are skipped.
                    var str = config.GetValue<string>("Settings") ?? "";
                    if (_settingsText.Exchange(str) != str)
                    {
                        var strs = str.Split(',');
                        var ns = new List<int>();
                        int n = 0;
                        for(int i = 0;i < strs.Length;i++)
                        {
                            if (strs[i].ToInt32(ref n))
                                ns.AddOnce(n);
                        }
                        _settingsLcids.Value = ns.ToArray();
                    }
                    return _settingsLcids.Value;
                }
                set
                {
                    // Writes the list back as text and clears the cached text, so the next read
                    // reparses it.
                    var strs = new string[value.Length];
                    for (int i = 0; i < value.Length; i++)
                        strs[i] = value[i].ToString();
                    config.SetValue(string.Join(',', strs), "Settings");
                    _settingsText.Value = null;
                    _settingsLcids.Value = Array.Empty<int>();
                }
            }
            
            /// <summary>
            /// Filled from Settings only at construction and not updated when Settings changes
            /// later.
            /// </summary>
            public List<CultureInfo> Actives { get; } = new List<CultureInfo>();

            Interlocked<string> _settingsText = new Interlocked<string>();
            Interlocked<int[]> _settingsLcids = new Interlocked<int[]>() { Value = Array.Empty<int>() };

            

            public Languages() { }
            internal Languages(IServiceProvider service, IDbConnection resdb)
            {
                // config must be set before Settings is read below; the parameterless constructor
                // leaves it null.
                config = service.GetService<IConfiguration<Languages>>();
                foreach (var l in Settings)
                {
                    try
                    {
                        Actives.Add(CultureInfo.GetCultureInfo(l));
                    }
                    catch { }
                }
                // LCIDs that CultureInfo rejects are dropped; if none remain, the same two LCIDs
                // as in DefaultValue are used.
                if (Actives.Count == 0)
                {
                    Actives.Add(CultureInfo.GetCultureInfo(1));
                    Actives.Add(CultureInfo.GetCultureInfo(31748));
                }

                // Built-in texts are loaded once from the supplied connection; machine texts are
                // then read through Reload.
                Load(resdb, builtInRoot);
                Reload();
            }

            public virtual void Reload()
            {
                // Creates the schema from resources ending in "Lang.sql" before reading. Loaded
                // rows add or overwrite entries; entries already in memory are not removed.
                using (var db = SQLiteInit.OpenDb(ConfigDb.FileName))
                {
                    SQLiteInit.InitSchema<ViewLang>(db, res_name => res_name.EndsWith("Lang.sql"));
                    Load(db);
                }
            }

            protected void Load(IDbConnection db)
            {
                Load(db, machineRoot);
            }

            void Load(IDbConnection db, LangPage page)
            {
                // The table name comes from the TableName attribute on LangRow.
                var rows = db.Query<LangRow>($"SELECT * FROM {TableName<LangRow>.Value}");
                foreach ( var r in rows )
                {
                    SetText(page, r.Path, r.Name, r.LCID, r.Text);
                }
            }

            public void SetText(string path, string name, int lcid, string text)
            {
                SetText(machineRoot, path, name, lcid, text);
            }

            /// <summary>
            /// Creates any missing pages and the LangDic for name. A later row with the same path,
            /// name and LCID overwrites the earlier text.
            /// </summary>
            void SetText(LangPage root, string path, string name, int lcid, string text)
            {
                lock (root)
                {
                    var p = root.GetChild(split_path(path), 1, true);
                    if (!p.TryGetValue(name, out var t))
                        p[name] = t = new LangDic();
                    t[lcid] = text;
                }
            }

            /// <summary>
            /// This version changes only the in-memory machine tree; Languages_Machine also
            /// persists the text.
            /// </summary>
            public virtual void WriteText(string path, string name, int lcid, string text)
            {
                SetText(path, name, lcid, text);
            }

            bool GetText(LangPage root, IViewLang viewLang, string name, int? lcid, string defaultText, out string text)
            {
                return GetText(root, viewLang.Path, viewLang.Culture, name, lcid, defaultText, out text);
            }

            bool GetText(LangPage root, string path, CultureInfo culture, string name, int? lcid, string defaultText, out string text)
            {
                // Starts at the deepest existing page for path and walks the parents up to the
                // root. A text defined on /a therefore also serves /a/b unless /a/b defines its
                // own.
                lock (root)
                for (var p = root.GetChild(split_path(path), 1, false) ?? root; p != null; p = p.Parent)
                {
                    if (p.TryGetValue(name, out var t) && t.TryGetText(lcid, culture, out text))
                        return true;
                    if (p == root)
                        break;
                }
                text = null;
                return false;
            }

            /// <summary>
            /// Searches the machine tree only, with no culture, so only lcid, its parent cultures
            /// and key 0 are tried.
            /// </summary>
            public bool GetText(string path, string name, int? lcid, out string text)
            {
                return GetText(machineRoot,  path, null, name, lcid, null, out text);
            }

            public virtual string GetText(IViewLang viewLang, string name, int? lcid, string defaultText)
            {
                name = name.Trim(false);
                // A machine text is used only when it is non-empty, so an empty override falls
                // through to the built-in text. With neither, defaultText is returned, or the name
                // itself if defaultText is null.
                if (GetText(machineRoot, viewLang, name, lcid, defaultText, out var text) && !string.IsNullOrEmpty(text))
                    return text;
                if (GetText(builtInRoot, viewLang, name, lcid, defaultText, out text))
                    return text;
                return defaultText ?? name;
            }
        }

        class ViewLangOptions
        {
            public string BasePath { get; set; }
        }

        public sealed class Languages_Machine : Languages
        {
            public Languages_Machine(IServiceProvider service, IDbConnection resdb) : base(service, resdb) { }

            public override void WriteText(string path, string name, int lcid, string text)
            {
                base.WriteText(path, name, lcid, text);

                // Memory is updated first, so a failing database write still leaves the in-memory
                // text changed. The ON CONFLICT target needs a unique index on Path, Name and LCID
                // in the schema.
                using (var db = SQLiteInit.OpenDb(ConfigDb.FileName))
                {
                    db.Execute(
                        $"""
                        INSERT INTO {TableName<LangRow>.Value}
                               ( Path, Name, LCID, Text)
                        VALUES (@Path,@Name,@LCID,@Text)
                        ON CONFLICT(Path, Name, LCID) DO UPDATE SET Text = @Text
                        """,
                        new LangRow { Path = path, Name = name, LCID = lcid, Text = text });
                }
            }
        }

        internal class ViewLang : IViewLang
        {
            private readonly IServiceProvider _service;
            private readonly IRobotResources _res;

            Languages IViewLang.Languages => _res.Languages;

            public bool InitLang = false;

            public ViewLang(IServiceProvider service, RobotResources res, NavigationManager nav)
                : this(service, (IRobotResources)res, nav)
            { }

            public ViewLang(IServiceProvider service, IRobotResources res, NavigationManager nav)
            {
                // Path stays null when no base path is configured, and split_path treats null as
                // the root page.
                var basePath = service.GetService<IOptions<ViewLangOptions>>()?.Value?.BasePath;
                if (basePath != null)
                {
                    var path = nav.ToBaseRelativePath(nav.Uri);
                    var qi = path.IndexOf("?");
                    if (qi > 0)
                        path = path.Substring(0, qi);

                    // Joins with exactly one slash: base "/App" with "home/x" or "/home/x" gives
                    // "/App/home/x".
                    if (path.StartsWith('/') && basePath.EndsWith('/'))
                        Path = basePath + path.Substring(1);
                    else if (path.StartsWith('/') || basePath.EndsWith('/'))
                        Path = basePath + path;
                    else
                        Path = basePath + "/" + path;
                }

                try
                {
                    
                    if (nav.Uri.Contains('?'))
                    {
                        var uri = new Uri(nav.Uri);
                        var qs = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query);
                        // True when the query has an InitLang key, whatever its value; a URI that
                        // fails to parse leaves it false.
                        InitLang = qs.ContainsKey(nameof(InitLang));
                    }
                }
                catch { }

                _service = service;
                _res = res;
                // RequestCulture comes from the factory that AddViewLang registers and is null
                // outside an HTTP request, in which case the thread's UI culture is used. LCID
                // 30724 is then replaced by 31748.
                Culture = service.GetService<RequestCulture>()?.UICulture ?? Thread.CurrentThread.CurrentUICulture;
                if (Culture.LCID == 30724)
                    Culture = CultureInfo.GetCultureInfo(31748);
            }

            public string Path { get; set; }
            public CultureInfo Culture { get; set; }
            public string this[string name, int? lcid]
            {
                get
                {
                    // The name also serves as the default text.
                    return _res.Languages.GetText(this, name, lcid, name);
                }
            }

            public string this[string name, string defaultText, int? lcid]
            {
                get
                {
                    return _res.Languages.GetText(this, name, lcid, defaultText);
                }
            }
            /// <summary>
            /// Reports zh-Hant and zh-Hans instead of zh-CHT and zh-CHS, so the cookie value
            /// carries those names.
            /// </summary>
            class _CultureInfo : CultureInfo
            {
                public _CultureInfo(int culture) : base(culture) { }

                public override string Name
                {
                    get
                    {
                        switch (base.Name)
                        {
                            case "zh-CHT":
                                return "zh-Hant";
                            case "zh-CHS":
                                return "zh-Hans";
                            default:
                                return base.Name;
                        }
                    }
                }
            }
            /// <summary>
            /// Does nothing unless a CookieRequestCultureProvider is configured, and any failure is
            /// swallowed.
            /// </summary>
            async Task IViewLang.SetCulture(CultureInfo culture)
            {
                try
                {
                    if (GetCookieRequestCultureProvider(_service, out var r))
                    {
                        var ij = _service.GetService<Microsoft.JSInterop.IJSRuntime>();

                        var cookieName = r.CookieName;
                        string cookieValue;
                        // A null culture writes an empty value with Max-Age=0, which makes the
                        // browser delete the cookie.
                        if (culture == null)
                            cookieValue = ";Max-Age=0;";
                        else
                            cookieValue = CookieRequestCultureProvider.MakeCookieValue(
                                new RequestCulture(new _CultureInfo(culture.LCID)));

                        var cookie = cookieName + "=" + cookieValue + "; path=/";

                        // The cookie is set in the browser through JavaScript eval. The page is
                        // then force-reloaded so the next request reads the new cookie.
                        await ij.InvokeVoidAsync("eval", new object[] { "document.cookie='" + cookie + "'" });
                        Culture = culture;
                        _service.GetService<NavigationManager>().Refresh(true);
                    }
                }
                catch { }
            }
        }

        class ClaimsRequestCultureProvider : RequestCultureProvider
        {
            /// <summary>
            /// A null result tells the localization middleware that this provider has no culture,
            /// so the next provider is tried.
            /// </summary>
            public override Task<ProviderCultureResult> DetermineProviderCultureResult(HttpContext httpContext)
            {
                return Task.FromResult((ProviderCultureResult)null);
            }
        }



        /// <summary>
        /// Returns null when there is no HttpContext or no request culture feature.
        /// </summary>
        static RequestCulture GetRequestCulture(IServiceProvider service)
        {
            var ac = service.GetService<IHttpContextAccessor>();
            var httpContext = ac?.HttpContext;
            var requestCultureFeature = httpContext?.Features.Get<IRequestCultureFeature>();
            var requestCulture = requestCultureFeature?.RequestCulture;
            return requestCulture;
        }

        /// <summary>
        /// Picks the first cookie provider in the configured RequestLocalizationOptions.
        /// </summary>
        static bool GetCookieRequestCultureProvider(this IServiceProvider service, out CookieRequestCultureProvider p)
        {
            try
            {
                var options = service.GetService<IOptions<RequestLocalizationOptions>>();
                foreach (var op in options.Value.RequestCultureProviders)
                {
                    if (op is CookieRequestCultureProvider cookieProvider)
                    {
                        p = cookieProvider;
                        return true;
                    }
                }
            }
            catch { }
            p = null;
            return false;
        }

        public static IServiceCollection AddViewLang(this IServiceCollection services, string basePath = null)
        {
            if (services == null)
                throw new ArgumentNullException(nameof(services));

            services.AddLocalization();
            services.AddTransient<IViewLang, ViewLang>();
            services.AddTransient(GetRequestCulture);

            // The default base path is the text after the last dot of the AppDomain name with a
            // leading slash; "My.Web" gives "/Web". A name without a dot is used whole.
            if (basePath == null)
            {
                basePath = AppDomain.CurrentDomain.FriendlyName;
                var i = basePath.LastIndexOf('.');
                if (i > 0) basePath = basePath.Substring(i + 1);
                basePath = "/" + basePath;
            }
            services.Configure<ViewLangOptions>(opts => opts.BasePath = basePath);

            //放首位
            services.Configure<RequestLocalizationOptions>(options =>
            {
                // The inserted provider yields no culture, so its only effect is to move every
                // other provider one place down.
                options.RequestCultureProviders.Insert(0, new ClaimsRequestCultureProvider());
            });
            return services;
        }

        /// <summary>
        /// Options configure actions run in registration order, so calling this after AddViewLang
        /// overrides its base path.
        /// </summary>
        public static IServiceCollection ViewLangBasePath(this IServiceCollection services, string basePath)
        {
            services.Configure<ViewLangOptions>(opts => opts.BasePath = basePath);
            return services;
        }

        public static IApplicationBuilder UseViewLang(this IApplicationBuilder app)
        {
            // Every known culture is accepted, and the provider list configured in DI, including
            // the inserted provider, is reused.
            var supportedCultures = CultureInfo.GetCultures(CultureTypes.AllCultures);

            return app.UseRequestLocalization(new RequestLocalizationOptions
            {
                SupportedCultures = supportedCultures,
                SupportedUICultures = supportedCultures,
                RequestCultureProviders = app.ApplicationServices.GetService<IOptions<RequestLocalizationOptions>>().Value.RequestCultureProviders
            });
        }
    }
}
