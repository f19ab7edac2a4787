namespace Leader.Protocol_SS;
/// <summary> struct: 準備 </summary>
[System.Runtime.InteropServices.StructLayout( System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1 )]
public struct SOT_EOT
{
    /// <summary>
    /// Pack = 1 leaves no padding, so the size is the sum of the field sizes.
    /// </summary>
    public SOT SOT;
    public EOT EOT;
}
/// <summary> 終了コード </summary>
public enum StatusCode : byte
{
    /// <summary> 不明 </summary>
    Unknown,
    /// <summary> 成功 </summary>
    Success,
    /// <summary> 接続失敗 </summary>
    FailedToConnect,
    /// <summary> タイムアウト </summary>
    CommandTimeout,
}
/// <summary> struct: Statusコード </summary>
[System.Runtime.InteropServices.StructLayout( System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1 )]
public struct StatusCode_R
{
    /// <summary> ステータスコード </summary>
    public StatusCode statuscode;
}
/// <summary> struct: Version </summary>
[System.Runtime.InteropServices.StructLayout( System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1 )]
public struct Version_R
{
    public SOT SOT;
    /// <summary>
    /// One byte each, placed between SOT and EOT in declaration order.
    /// </summary>
    public byte major, minor, revision;
    public EOT EOT;
}
