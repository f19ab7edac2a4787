/*
 * Adds an extension that lazily walks a culture and its chain of parent cultures, yielding the
 * culture itself first, for example en-US, then en, then the invariant culture.
 */
using System.Globalization;
namespace System.Globalization;
///---------------------------------------------------------------------------
/// <summary>
///   静的クラスのエクステンション</summary>
///---------------------------------------------------------------------------
[System.Diagnostics.DebuggerStepThrough]
public static class CultureInfoExtensions
{
    ///-----------------------------------------------------------------------
    /// <summary>
    ///     静的クラス</summary>
    /// <param name="c">
    ///     c</param>
    /// <returns>
    ///     IEnumerable&lt;CultureInfo&gt;</returns>
    ///-----------------------------------------------------------------------
    public static IEnumerable<CultureInfo> Parent( this CultureInfo c )
    {
        for (var ci = c; ; ci = ci.Parent)
        {
            yield return ci;
            // Stops when there is no parent or a culture is its own parent, as the invariant
            // culture is, so the loop cannot go on forever.
            if (ci.Parent == null || ci.Parent == ci)
                yield break;
        }
    }
}
