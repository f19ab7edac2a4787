namespace Leader.Protocol_SS;
/// <summary> struct: 先頭 (DL はデータのバイト数) </summary>
[System.Runtime.InteropServices.StructLayout( System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1 )]
public struct SOT
{
    public byte STX, MI, MP, DL;
}
/// <summary> struct: 末尾 (STX の次から EOT の前までの CRC) </summary>
[System.Runtime.InteropServices.StructLayout( System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1 )]
public struct EOT
{
    public ushort CRC;
}
/// <summary> struct: Version 要求 (MI 0, MP 0, DL 0) </summary>
[System.Runtime.InteropServices.StructLayout( System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1 )]
public struct Version_S
{
    public SOT SOT;
    public EOT EOT;
    public Version_S()
    {
        SOT.STX = Util.STX;
    }
}
/// <summary> フレームの共通処理 </summary>
public static unsafe class Util
{
    public const byte STX = 0x02;
    public static readonly int SOT_SIZE = sizeof( SOT );
    public static readonly int EOT_SIZE = sizeof( EOT );

    /// <summary> CRC-16/CCITT-FALSE (多項式 0x1021, 初期値 0xFFFF) </summary>
    public static ushort CRC( byte* data, int length )
    {
        ushort crc = 0xFFFF;
        for (int i = 0; i < length; i++)
        {
            crc ^= (ushort)(data[i] << 8);
            for (int b = 0; b < 8; b++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }
    /// <summary> frame[1 .. Length - EOT_SIZE) の CRC </summary>
    public static ushort CRC( byte[] frame )
    {
        fixed (byte* ptr = frame)
            return CRC( ptr + 1, frame.Length - EOT_SIZE - 1 );
    }
    /// <summary> STX で始まり、長さが SOT + DL + EOT </summary>
    public static bool ValidPacket( byte[] frame )
    {
        if (frame == null || frame.Length < SOT_SIZE || frame[0] != STX)
            return false;
        fixed (byte* ptr = frame)
            return frame.Length == SOT_SIZE + ((SOT*)ptr)->DL + EOT_SIZE;
    }
}
