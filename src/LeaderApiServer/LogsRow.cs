using System;
using Leader.Services;
using Newtonsoft.Json;

namespace Leader.Entity
{
    /// <summary> ログ1行 (compact log event format) </summary>
    [TableName("Logs")]
    public class LogsRow
    {
        [JsonProperty("@t")]
        public DateTime Time { get; set; }
        [JsonProperty("@l")]
        public string Level { get; set; }
        [JsonProperty("@mt")]
        public string Message { get; set; }
        public string SourceContext { get; set; }
        /// <summary> Unix ms </summary>
        public long Timestamp { get; set; }
        public string LogFile { get; set; }
        /// <summary> 残りのプロパティ (JSON) </summary>
        public string Data { get; set; }
    }

    /// <summary> 取り込んだログファイル </summary>
    [TableName("LogsImport")]
    public class LogsImportRow
    {
        public string FileName { get; set; }
        public long Length { get; set; }
        public DateTime UpdateTime { get; set; }
        /// <summary> UpdateTime (Unix ms) </summary>
        public long UpdateTimestamp
        {
            get => new DateTimeOffset(UpdateTime).ToUnixTimeMilliseconds();
            set => UpdateTime = DateTimeOffset.FromUnixTimeMilliseconds(value).LocalDateTime;
        }
    }
}
