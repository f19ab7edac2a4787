/*
 * Resolves an encoding by name. If the built-in lookup fails, it registers the code-pages provider
 * and retries, so Windows code pages such as shift_jis become available; it returns null if both
 * attempts fail.
 */
using System.Text;

namespace System.Text;
///---------------------------------------------------------------------------
/// <summary>
///   静的クラスのエクステンション</summary>
///---------------------------------------------------------------------------
public static class EncodingExtensions
{
    /// <summary> static </summary>
    public static Encoding GetEncoding( this Encoding encoding, string name )
    {
        try { return Encoding.GetEncoding( name ); }
        catch { }
        try
        {
            lock (_sync)
                Encoding.RegisterProvider( CodePagesEncodingProvider.Instance );
            return Encoding.GetEncoding( name );
        }
        catch { }
        return null;
    }
    /// <summary> sync </summary>
    private static object _sync = new();
}
