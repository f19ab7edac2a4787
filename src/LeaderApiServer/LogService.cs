/*
 * Imports JSON-per-line log files from a folder under the content root into SQLite in the
 * background. Start launches a loop that waits for the startup delay and then, while the active
 * flag is set, scans every file. Each new file name is registered in the import table, and any
 * file whose size differs from its stored length is read again. Each line becomes a log row unless
 * an identical row exists, so re-reading a grown file adds only new entries. Database writes
 * happen under Sync, taken with TryEnter, so the scan gives up instead of waiting.
 */
using Dapper;
using Leader.Entity;
using Leader.Services.Abstractions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Reflection.Metadata;
using System.Threading;
using System.Threading.Tasks;
using static Dapper.SqlMapper;
using System.Data;
using System.Data.SQLite;

namespace Leader.Services
{
    public class LogImportService
    {
        protected IWebHostEnvironment _host;
        ILogger _logger;
        IConfiguration _config;

        public const string ConfigSection = "Logs";

        /// <summary>
        /// Each setting is read from or written to _config on every access, with DefaultValue
        /// giving the default; LogFileName names the database file opened by OpenLogDb.
        /// </summary>
        [AppSetting(SectionName = ConfigSection)]
        [DefaultValue("Log.db")]
        public string LogFileName
        {
            get => _config.GetValue<string>();
            set => _config.SetValue(value);
        }
        [AppSetting(SectionName = ConfigSection)]
        [DefaultValue("logs")]
        public string LogPath
        {
            get => _config.GetValue<string>();
            set => _config.SetValue(value);
        }
        [AppSetting(SectionName = ConfigSection)]
        [DefaultValue(10000)]
        public int StartupDelay
        {
            get => _config.GetValue<int>();
            set => _config.SetValue(value);
        }
        /// <summary>
        /// Milliseconds between the end of one scan and the start of the next, so scans never
        /// overlap.
        /// </summary>
        [AppSetting(SectionName = ConfigSection)]
        [DefaultValue(10000)]
        public int ScanInterval
        {
            get => _config.GetValue<int>();
            set => _config.SetValue(value);
        }
        /// <summary>
        /// Checked at the top of every loop cycle, so switching it takes effect at the next cycle
        /// without restarting the loop.
        /// </summary>
        [AppSetting(SectionName = ConfigSection)]
        [DefaultValue(false)]
        public bool AutoImportLog_Active
        {
            get => _config.GetValue<bool>();
            set => _config.SetValue(value);
        }
        /// <summary>
        /// Progress text: the file name when a file starts, then "name line" per line, such as
        /// "app.log 42".
        /// </summary>
        public string ImportLog_Message;

        /// <summary>
        /// Lock guarding database writes; it is public so other code can hold it, and the importer
        /// only uses TryEnter.
        /// </summary>
        public readonly object Sync = new object();
        public SQLiteConnection OpenLogDb()
        {
            return SQLiteInit.OpenDb(LogFileName, null);
        }
        public LogImportService(IServiceProvider service)
        {
            _host = service.GetService<IWebHostEnvironment>();
            _logger = service.GetService<ILogger<LogImportService>>();
            _config = service.GetService<IConfiguration<LogImportService>>();

            // Applies the schema from resources whose names end in "Log.sql" once at construction,
            // before any import runs.
            using (var _sqlite = OpenLogDb())
            {
                SQLiteInit.InitSchema<LogImportService>(_sqlite, res_name => res_name.EndsWith("Log.sql"));
            }
        }

        /// <summary>
        /// The task is not awaited, so Start returns at once while the loop keeps running.
        /// </summary>
        internal void Start()
        {
            Task.Run(AutoImportLog);
        }

        async Task AutoImportLog()
        {
            await Task.Delay(StartupDelay);
            for (; ; )
            {
                try
                {
                    if (AutoImportLog_Active)
                    {
                        ImportLog();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from a scan is logged and the loop continues, so one failing
                    // scan never stops later imports.
                    _logger.LogError(ex, ex.Message);
                }
                await Task.Delay(ScanInterval);
            }
        }

        void ImportLog()
        {
            var di = new DirectoryInfo(Path.Combine(_host.ContentRootPath, LogPath));

            using (var _sqlite = OpenLogDb())
            {
                if (di.Exists)
                {
                    // Subfolders are included, and FileName stores the path relative to the log
                    // folder, so same-named files in different subfolders stay distinct.
                    foreach (var fi in di.GetFiles("*.*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            LogsImportRow fr = null;
                            // Two passes: the first looks the file up and inserts a row if it is
                            // absent, and the second reads that row back, so fr is set for known
                            // and new files alike.
                            for (int i = 0; i < 2; i++)
                            {
                                var lir = new LogsImportRow() { FileName = Path.GetRelativePath(di.FullName, fi.FullName) };
                                // If another holder has Sync, the whole scan ends here and resumes
                                // after the next ScanInterval.
                                if (!Monitor.TryEnter(Sync)) return;
                                try
                                {
                                    var query = $"SELECT * FROM {TableName<LogsImportRow>.Value} WHERE FileName=@FileName";
                                    fr = _sqlite.QueryFirstOrDefault<LogsImportRow>(query, lir);
                                    if (fr != null) break;

                                    using (var transaction = _sqlite.BeginTransaction())
                                    {
                                        query = $"INSERT INTO {TableName<LogsImportRow>.Value} (FileName) VALUES (@FileName)";
                                        transaction.Execute(query, lir);
                                        transaction.Commit();
                                    }

                                }
                                finally
                                {
                                    Monitor.Exit(Sync);
                                }
                                Thread.Sleep(1);
                            }
                            // A file is skipped when its row could not be read back or when its
                            // byte length equals the stored Length, so only files whose size
                            // changed are read again.
                            if (fr == null) continue;
                            if (fr.Length == fi.Length) continue;
                            fr.Length = fi.Length;
                            fr.UpdateTime = DateTime.Now;
                            ImportLog_Message = fi.Name;
                            using (var fileStream = fi.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var streamReader = new StreamReader(fileStream))
                            {
                                int line = 1;
                                for (; ; line++)
                                {
                                    // Each line must hold one JSON object; a parse failure throws
                                    // to the per-file catch and leaves Length unsaved, so the file
                                    // is retried on the next scan.
                                    var json = streamReader.ReadLine();
                                    if (json == null) break;
                                    ImportLog_Message = $"{fi.Name} {line}";
                                    var jObj = JObject.Parse(json);
                                    var dr = jObj.ToObject<LogsRow>();
                                    // Converted to Unix milliseconds, so a UTC time one second
                                    // after the epoch is stored as 1000.
                                    dr.Timestamp = new DateTimeOffset(dr.Time).ToUnixTimeMilliseconds();
                                    dr.LogFile = fi.Name;

                                    // These keys are removed so Data keeps only the line's
                                    // remaining properties as JSON text.
                                    jObj.Remove("@t");
                                    jObj.Remove("SourceContext");
                                    jObj.Remove("@mt");
                                    jObj.Remove("@l");
                                    dr.Data = jObj.ToString();

                                    if (!Monitor.TryEnter(Sync))
                                    {
                                        return;
                                    }
                                    try
                                    {
                                        // A row matching on all these columns counts as already
                                        // imported, which lets a grown file be read from its first
                                        // line without duplicates; IS treats two NULLs as equal.
                                        if (_sqlite.ExecuteScalar<int>($"SELECT COUNT(*) FROM {TableName<LogsRow>.Value} WHERE Timestamp = @Timestamp AND Level IS @Level AND Message IS @Message AND SourceContext IS @SourceContext AND Data IS @Data", dr) == 1)
                                        {
                                            Thread.Sleep(1);
                                            continue;
                                        }

                                        using (var transaction = _sqlite.BeginTransaction())
                                            try
                                            {
                                                transaction.Execute(
    $@"INSERT INTO {TableName<LogsRow>.Value}
       ( Timestamp, LogFile, Level, Message, SourceContext, Data) 
VALUES (@Timestamp,@LogFile,@Level,@Message,@SourceContext,@Data);
/* UPDATE {TableName<LogsImportRow>.Value} SET Line={line} WHERE FileName = @FileName; */", dr);

                                                transaction.Commit();
                                                Thread.Sleep(10);
                                            }
                                            catch
                                            {
                                                // Waits one second before rethrowing to the per-file
                                                // catch, which logs the error and moves on to the
                                                // next file.
                                                Thread.Sleep(1000);
                                                throw;
                                            }
                                    }
                                    finally
                                    {
                                        Monitor.Exit(Sync);
                                    }
                                    Thread.Sleep(1);
                                }
                            }
                            // Length is saved only after every line has been processed; if the
                            // lock is busy here, the new length is not stored and the file is read
                            // again on the next scan.
                            if (!Monitor.TryEnter(Sync))
                            {
                                Thread.Sleep(1);
                                return;
                            }
                            try
                            {
                                using (var transaction = _sqlite.BeginTransaction())
                                {
                                    var query = $"UPDATE {TableName<LogsImportRow>.Value} SET Length = @Length, UpdateTimestamp = @UpdateTimestamp WHERE FileName=@FileName";
                                    if (transaction.Execute(query, fr) == 1)
                                        transaction.Commit();
                                }
                            }
                            finally
                            {
                                Monitor.Exit(Sync);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "{LogFile}: {Error}", fi.Name, ex.Message);
                            continue;
                        }
                        finally
                        {
                            // Pauses 100 ms after every file, including skipped and failed ones,
                            // to throttle the scan.
                            Thread.Sleep(100);
                        }
                    }
                }
            }
        }

    }
}
