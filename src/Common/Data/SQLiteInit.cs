/*
 * Opens SQLite database files, runs SQL scripts embedded in an assembly, and maps entity classes
 * to table names. A caller gets an open connection from OpenDb, passes it to InitSchema to run the
 * scripts its filter picks, and can then run statements inside a transaction through the Execute
 * extension.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using Dapper;

namespace Leader.Services
{
    /// <summary> テーブル名 </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableNameAttribute : Attribute
    {
        public TableNameAttribute(string name)
        {
            Name = name;
        }
        public string Name { get; }
    }

    /// <summary> T の [TableName] が与えるテーブル名 </summary>
    public static class TableName<T>
    {
        /// <summary>
        /// Computed once per T on first use, so TableName&lt;LogsRow&gt;.Value is "Logs", while a
        /// class without the attribute gets its own type name.
        /// </summary>
        public static readonly string Value = ((TableNameAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(TableNameAttribute)))?.Name ?? typeof(T).Name;
    }

    /// <summary> 本体の設定データベース </summary>
    public static class ConfigDb
    {
        public const string FileName = "Config.db";
    }

    /// <summary> SQLite データベースの準備 </summary>
    public static class SQLiteInit
    {
        /// <summary> 開く (無ければ作る) </summary>
        public static SQLiteConnection OpenDb(string fileName, string dir = null)
        {
            // With no dir the file name is used as given, relative to the current directory, and
            // SQLite creates the file if it is missing.
            var db = new SQLiteConnection($"Data Source={(dir == null ? fileName : Path.Combine(dir, fileName))}");
            db.Open();
            return db;
        }

        /// <summary> T のアセンブリに埋め込まれた SQL のうち filter を通るものを実行 </summary>
        public static void InitSchema<T>(IDbConnection db, Func<string, bool> filter)
        {
            var asm = typeof(T).Assembly;
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (!filter(name))
                    continue;
                // Each resource's whole text goes to one command, so a script may hold several
                // statements.
                using (var reader = new StreamReader(asm.GetManifestResourceStream(name)))
                    db.Execute(reader.ReadToEnd());
            }
        }

        /// <summary> トランザクションの接続で、その中で実行 </summary>
        public static int Execute(this IDbTransaction transaction, string sql, object param = null)
            => transaction.Connection.Execute(sql, param, transaction);
    }
}
