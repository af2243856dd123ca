// The part of the I18N.DotNet API that LocalizationManager calls (the NuGet package is not served):
// XML files <I18N> with <Entry><Key/><Value lang=".."/></Entry> and nested <Context id="..">.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace I18N.DotNet
{
    /// <summary>A text that is used as the lookup key as it stands.</summary>
    public readonly struct PlainString
    {
        public PlainString(string value) { Value = value; }
        public string Value { get; }
        public static explicit operator PlainString(string value) => new PlainString(value);
        public override string ToString() => Value;
    }

    public interface ILocalizer
    {
        string Localize(PlainString text);
        string LocalizeFormat(string format, params object[] args);
        ILocalizer Context(string contextId);
    }

    /// <summary>Translations of one context; an unknown key falls back to the parent context, then to the key.</summary>
    public class Localizer : ILocalizer
    {
        private readonly Localizer? _parent;
        private readonly Dictionary<string, string> _entries = new Dictionary<string, string>();
        private readonly Dictionary<string, Localizer> _contexts = new Dictionary<string, Localizer>();

        public Localizer() { }
        private Localizer(Localizer parent) { _parent = parent; }

        public string Localize(PlainString text)
        {
            if (text.Value == null) return null!;
            for (var l = this; l != null; l = l._parent)
                if (l._entries.TryGetValue(text.Value, out var value)) return value;
            return text.Value;
        }

        public string LocalizeFormat(string format, params object[] args) =>
            string.Format(Localize((PlainString)format), args);

        public ILocalizer Context(string contextId)
        {
            Localizer current = this;
            foreach (var id in contextId.Split('.'))
            {
                if (!current._contexts.TryGetValue(id, out var next))
                    current._contexts[id] = next = new Localizer(current);
                current = next;
            }
            return current;
        }

        public void LoadXML(string filepath, CultureInfo culture, bool merge)
        {
            using var stream = File.OpenRead(filepath);
            LoadXML(stream, culture, merge);
        }

        public void LoadXML(Stream stream, CultureInfo culture, bool merge)
        {
            if (!merge) Clear();
            Load(XDocument.Load(stream).Root ?? throw new InvalidDataException("Empty I18N file"), culture);
        }

        private void Clear()
        {
            _entries.Clear();
            _contexts.Clear();
        }

        private void Load(XElement element, CultureInfo culture)
        {
            foreach (var child in element.Elements())
            {
                if (child.Name.LocalName == "Context")
                {
                    ((Localizer)Context((string)child.Attribute("id") ?? "")).Load(child, culture);
                }
                else if (child.Name.LocalName == "Entry")
                {
                    var key = (string)child.Element("Key");
                    if (key == null) continue;
                    var value = PickValue(child.Elements("Value").ToList(), culture);
                    if (value != null) _entries[key] = value;
                }
            }
        }

        /// <summary>The exact culture wins, then its language, then a value for any culture of that language.</summary>
        private static string? PickValue(List<XElement> values, CultureInfo culture)
        {
            string Lang(XElement v) => (string)v.Attribute("lang") ?? "";
            var exact = values.FirstOrDefault(v => string.Equals(Lang(v), culture.Name, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact.Value;
            var language = culture.TwoLetterISOLanguageName;
            var primary = values.FirstOrDefault(v => string.Equals(Lang(v), language, StringComparison.OrdinalIgnoreCase))
                ?? values.FirstOrDefault(v => Lang(v).StartsWith(language + "-", StringComparison.OrdinalIgnoreCase));
            return primary?.Value;
        }
    }

    /// <summary>Loads its translations from an XML resource embedded in an assembly.</summary>
    public class AutoLoadLocalizer : Localizer
    {
        private readonly string _resourceName;
        private readonly Assembly _assembly;
        private CultureInfo _culture = CultureInfo.CurrentUICulture;

        public AutoLoadLocalizer(string resourceName, Assembly assembly)
        {
            _resourceName = resourceName;
            _assembly = assembly;
        }

        /// <summary>Replaces all translations with the embedded ones for the culture; throws when the resource is absent.</summary>
        public void Load(CultureInfo culture)
        {
            _culture = culture;
            var name = _assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n == _resourceName || n.EndsWith("." + _resourceName, StringComparison.Ordinal))
                ?? throw new InvalidOperationException($"Cannot find embedded resource '{_resourceName}'");
            using var stream = _assembly.GetManifestResourceStream(name)!;
            LoadXML(stream, culture, false);
        }

        public void LoadXML(string filepath, bool merge) => LoadXML(filepath, _culture, merge);
    }
}
