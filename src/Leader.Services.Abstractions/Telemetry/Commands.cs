using System.Net.WebSockets;
using System.Text;

namespace Leader.Telemetry.Commands;

/// <summary> LINE 通知 </summary>
public class LineMessage
{
	public string? Token { get; set; }
	public string? Content { get; set; }
}

/// <summary> 機械キー </summary>
public class MachineKey
{
	public string? Key { get; set; }
	public string? Serial { get; set; }
	public string? App { get; set; }

	/// <summary> Authorization: MachineKey base64(JSON) </summary>
	public void SetAuthorizationHeader(ClientWebSocket ws)
	{
		ws.Options.SetRequestHeader("Authorization", "MachineKey " + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this))));
	}
}
