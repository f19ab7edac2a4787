/*
 * Loads register names from a SQLite resource database under a Data folder next to the executing
 * assembly and serves them per submodel with culture-specific descriptions. The constructor reads
 * the table twice: first the base rows with LCID 0, keyed by submodel and register name, then the
 * localized rows, which are attached to those base rows. After construction, GetRegName only reads
 * the cached dictionaries. RegNameRow picks a description by culture or LCID and falls back to its
 * own Description.
 */
namespace Leader.Services
{
	using Dapper;
	using global::Microsoft.Extensions.Configuration;
	using global::Microsoft.Extensions.DependencyInjection;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Data.SQLite;
	using System.Globalization;
	using System.IO;
	using System.Reflection;
	using static global::Microsoft.Extensions.DependencyInjection.ViewLangExtensions;
	using static Leader.Services.RobotResources;

	/// <summary>
	/// ロボットリソース(辞書などのデータベース)
	/// </summary>
	public class RobotResources : IRobotResources
	{
		/// <summary>
		/// コンフィグファイル
		/// </summary>
		private IConfiguration _config;

		/// <summary>
		/// リソースファイル(.resdb)ファイル名
		/// </summary>
		public const string FileName = "Resources.resdb";
		/// <summary>
		/// リソースファイル(.resdb)ファイルパス
		/// </summary>
		public const string FilePath = "Data";

		/// <summary>言語</summary>
		public Languages Languages { get; }

		/// <summary>
		/// ロボットサブモデル
		/// </summary>
		[AppSetting(SectionName = "Robot", Key = "SubModel")]
		[DefaultValue(0)]
		public int RobotSubModel => _config.GetValue<int>();

		/// <summary>データベースを開く</summary>
		/// <returns></returns>
		public IDbConnection OpenResourceDB()
		{
			// The folder is derived from the assembly location: an assembly at app\bin\x.dll gives
			// app\bin\Data.
			var dir = Assembly.GetExecutingAssembly().Location;
			dir = Path.GetDirectoryName(dir);
			dir = Path.Combine(dir, FilePath);
			return SQLiteInit.OpenDb(FileName, dir);
		}

		/// <summary>レジスタ名</summary>
		/// <remarks>Key:Submodel</remarks>
		private Dictionary<int, Dictionary<string, RegNameRow>> regNames = [];

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="service">サービスプロバイダー</param>
		public RobotResources(IServiceProvider service)
		{
			_config = service.GetService<IConfiguration<RobotResources>>()!;
			// The connection is disposed when the constructor returns, so both queries and the
			// Languages_Machine construction must happen here.
			using var db = OpenResourceDB();
			foreach (var row in db.Query<RegNameRow>(
				$"SELECT * FROM {TableName<RegNameRow>.Value} WHERE LCID = 0 ORDER BY RegName asc"
				))
			{
				// The first submodel seen creates its inner dictionary. If a register name repeats
				// within a submodel, the later row replaces the earlier one.
				if (!regNames.TryGetValue(row.SubModel, out var modelNames))
					regNames[row.SubModel] = modelNames = [];
				modelNames[row.RegName] = row;
				// Each base row gets its own Descriptions map. The base text is stored under key
				// 0, so GetDescription(0) returns it.
				row.Descriptions = [];
				row.Descriptions[0] = row.Description;
			}
			foreach (var row in db.Query<RegNameRow>(
				$"SELECT * FROM {TableName<RegNameRow>.Value} WHERE LCID <> 0 ORDER BY RegName asc"
				))
			{
				// Localized rows are kept only when a base row with LCID 0 exists for the same
				// submodel and register name. Others are dropped, and a repeated LCID overwrites
				// the earlier one.
				if (regNames.TryGetValue(row.SubModel, out var modelNames))
					if (modelNames.TryGetValue(row.RegName, out var r))
						r.Descriptions[row.LCID] = row.Description;
			}

			Languages = new Languages_Machine(service, db);
		}

		/// <summary>
		/// 現在の機種のレジスタ名を取得
		/// </summary>
		/// <remarks>RobotConfigで'Robot:SubModel'が指定されている機種</remarks>
		/// <returns>全レジスタ名</returns>
		public Dictionary<string, RegNameRow> GetRegName()
			=> GetRegName(RobotSubModel);
		/// <summary>
		/// レジスタ名を取得
		/// </summary>
		/// <param name="subModel">サブモデル識別番号</param>
		/// <returns>すべてのレジスタ名</returns>
		public Dictionary<string, RegNameRow> GetRegName(int subModel)
		{
			if (regNames.TryGetValue(subModel, out var r)) return r;
			// Every unknown submodel gets this same shared empty instance rather than a new
			// dictionary.
			return regNames_empty;
		}
		private static Dictionary<string, RegNameRow> regNames_empty = [];

		/// <summary>
		/// 行：テーブル'RegName'
		/// </summary>
		[TableName("RegName")]
		public class RegNameRow
		{
			/// <summary>
			/// 型番
			/// </summary>
			public string Model { get; set; }
			/// <summary>
			/// サブモデル
			/// </summary>
			public int SubModel { get; set; }
			/// <summary>
			/// レジスタ名
			/// </summary>
			public string RegName { get; set; }
			/// <summary>
			/// LCID
			/// </summary>
			public int LCID { get; set; }
			/// <summary>
			/// 説明
			/// </summary>
			public string Description { get; set; }
			/// <summary>
			/// グループ
			/// </summary>
			public int? Group { get; set; }
			/// <summary>
			/// 表示順
			/// </summary>
			public int? DisplayOrder { get; set; }
			/// <summary>
			/// カルチャーに応じた説明を返す
			/// </summary>
			/// <param name="culture">カルチャー</param>
			/// <returns>説明</returns>
			public string GetDescription(CultureInfo culture)
			{
				if (Descriptions != null)
				{
					// Returns the first description found among the cultures yielded by Parent(),
					// in the order they are yielded.
					foreach (var x in culture.Parent())
					{
						if (Descriptions.TryGetValue(x.LCID, out var r))
							return r;
					}
				}
				// Used when Descriptions is null or no yielded culture's LCID has an entry.
				return Description;
			}
			/// <summary>
			/// カルチャーに応じた説明を返す
			/// </summary>
			/// <param name="lcid">カルチャー</param>
			/// <returns>説明</returns>
			public string GetDescription(int lcid)
			{
				// Only an exact LCID match counts; there is no parent-culture walk here.
				if (Descriptions != null && Descriptions.TryGetValue(lcid, out var r))
					return r;
				return Description;
			}
			/// <summary>
			/// カルチャーに応じた説明
			/// </summary>
			public Dictionary<int, string> Descriptions { get; set; }
		}
	}
}
