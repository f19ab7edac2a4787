/*
 * Lets a class read and write app settings through members that each resolve to a configuration
 * path. AppSettingConfiguration<T> wraps the app's IConfiguration and turns a key naming a
 * property of T into SectionName:Key from that property's [AppSetting]. When the setting is
 * absent, it falls back to the property's [DefaultValue]. GetValue and SetValue take the caller's
 * member name as the key and convert text with invariant-culture type converters, so a property
 * getter can simply call config.GetValue<int>().
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace Leader.Services
{
    /// <summary> 設定項目: SectionName:Key (Key の既定はプロパティ名) </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class AppSettingAttribute : Attribute
    {
        public string SectionName { get; set; }
        public string Key { get; set; }
    }

    /// <summary> T の [AppSetting] プロパティ名をキーとする設定 </summary>
    public interface IConfiguration<T> : IConfiguration
    {
    }

    /// <summary> IConfiguration&lt;T&gt; の実装: アプリの設定を T のプロパティ名で読み書きする </summary>
    public class AppSettingConfiguration<T> : IConfiguration<T>
    {
        readonly IConfiguration _config;
        public AppSettingConfiguration(IConfiguration config)
        {
            _config = config;
        }

        /// <summary> プロパティ名 → SectionName:Key、既定値 </summary>
        static string GetPath(string key, out string defaultValue)
        {
            // Keys that are not properties of T, or are properties without [AppSetting], pass
            // through unchanged and get no default.
            var p = typeof(T).GetProperty(key, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            var a = p?.GetCustomAttribute<AppSettingAttribute>();
            defaultValue = null;
            if (a == null)
                return key;
            // Invariant formatting matches ConvertFromInvariantString in GetValue, so
            // [DefaultValue(1.5)] yields "1.5" and parses back the same in any locale.
            if (p.GetCustomAttribute<DefaultValueAttribute>()?.Value is object value)
                defaultValue = Convert.ToString(value, CultureInfo.InvariantCulture);
            var name = a.Key ?? p.Name;
            // Example: property Port with SectionName "Robot" and no Key becomes "Robot:Port"; an
            // empty SectionName leaves "Port" at the root.
            return string.IsNullOrEmpty(a.SectionName) ? name : a.SectionName + ":" + name;
        }

        public string this[string key]
        {
            // The default is used only when the stored value is null; the setter writes the value
            // in the running configuration at the mapped path.
            get => _config[GetPath(key, out var defaultValue)] ?? defaultValue;
            set => _config[GetPath(key, out _)] = value;
        }
        public IConfigurationSection GetSection(string key) => _config.GetSection(GetPath(key, out _));
        public IEnumerable<IConfigurationSection> GetChildren() => _config.GetChildren();
        public IChangeToken GetReloadToken() => _config.GetReloadToken();
    }
}

/// <summary>
/// キーの既定は呼び出し元のメンバー名。
/// グローバル名前空間に置くのは、ConfigurationBinder.GetValue&lt;T&gt;(config, key) と同じ形の呼び出しでも
/// こちらが先に見つかり、曖昧にならないため。
/// </summary>
public static class AppSettingExtensions
{
    /// <summary> 設定値を読む (既定値は IConfiguration&lt;T&gt; が与える) </summary>
    public static T GetValue<T>(this IConfiguration config, [CallerMemberName] string name = null)
    {
        var text = config[name];
        if (text == null)
            return default;
        return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
    }
    /// <summary> 設定値を書く (実行中の設定を変更する) </summary>
    public static void SetValue<T>(this IConfiguration config, T value, [CallerMemberName] string name = null)
    {
        // Writing null stores null, so a later read through IConfiguration<T> falls back to the
        // [DefaultValue].
        config[name] = value == null ? null : TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);
    }
}
