/*
 * Contract for language handling: the available languages, a path, the current culture, an
 * asynchronous SetCulture, and indexers that return text by name, optional default text and
 * optional LCID.
 */
using System.Threading.Tasks;

namespace System.Globalization;

/// <summary> 言語管理クラスの抽象化 </summary>
public interface IViewLang
{
    Microsoft.Extensions.DependencyInjection.ViewLangExtensions.Languages Languages { get; }
    string Path { get; set; }
    CultureInfo? Culture { get; set; }
    string this[string name, int? lcid = null] { get; }
    string this[string name, string defaultText, int? lcid = null] { get; }
    Task SetCulture( CultureInfo culture );
}
