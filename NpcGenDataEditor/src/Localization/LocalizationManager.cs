using I18N.DotNet;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace NpcGenDataEditor.Localization;

/// <summary>
/// Supported languages configuration
/// </summary>
public class SupportedLanguage
{
    public string Code { get; }
    public string DisplayName { get; }
    public CultureInfo Culture { get; }

    public SupportedLanguage(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
        try
        {
            Culture = CultureInfo.GetCultureInfo(code);
        }
        catch (CultureNotFoundException)
        {
            // An unknown code keeps the entry but uses the invariant culture, so primary-language
            // matching never selects it.
            Culture = CultureInfo.InvariantCulture;
        }
    }

    /// <summary>
    /// A list bound to these entries shows the native language names.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// Localization manager using I18N.DotNet library
/// </summary>
public sealed class LocalizationManager
{
    /// <summary>
    /// Lazy&lt;T&gt; builds the single instance on first access to Instance, and creation is
    /// thread-safe.
    /// </summary>
    private static readonly Lazy<LocalizationManager> _instance = new(() => new LocalizationManager());
    private readonly AutoLoadLocalizer _localizer;
    private CultureInfo _currentCulture;
    private bool _isInitialized;
    private string? _userOverridesPath;
    /// <summary>
    /// Weak references keep registration from holding closed forms alive.
    /// </summary>
    private readonly List<WeakReference<Form>> _registeredForms = new();

    // Supported languages - easily extendable
    private static readonly SupportedLanguage[] _supportedLanguages = new[]
    {
        new SupportedLanguage("en", "English"),
        new SupportedLanguage("ru", "Русский"),
        new SupportedLanguage("zh-CN", "中文 (简体)"),
        new SupportedLanguage("pt-BR", "Português (Brasil)"),
    };

    public static LocalizationManager Instance => _instance.Value;

    /// <summary>
    /// Event fired when language changes
    /// </summary>
    public event EventHandler<CultureInfo>? LanguageChanged;

    public CultureInfo CurrentCulture => _currentCulture;
    public string CurrentLanguageCode => _currentCulture?.Name ?? "ru";
    public IReadOnlyList<SupportedLanguage> SupportedLanguages => _supportedLanguages;
    public ILocalizer Localizer => _localizer;

    private LocalizationManager()
    {
        _localizer = new AutoLoadLocalizer("Resources.I18N.xml", Assembly.GetExecutingAssembly());
        // English applies until SetLanguage is called.
        _currentCulture = new CultureInfo("en"); // Default
    }

    /// <summary>
    /// Detects system language and returns closest supported language code
    /// </summary>
    public string DetectSystemLanguage()
    {
        var systemCulture = CultureInfo.CurrentUICulture;
        var systemLanguage = systemCulture.Name;
        var systemPrimaryLanguage = systemCulture.TwoLetterISOLanguageName;
        
        // First try exact match (e.g., zh-CN matches zh-CN)
        var exactMatch = _supportedLanguages.FirstOrDefault(l => 
            string.Equals(l.Code, systemLanguage, StringComparison.OrdinalIgnoreCase));
        // The full culture name is tried first, so a system culture of pt-BR picks pt-BR exactly.
        if (exactMatch != null)
        {
            Log.Debug("Detected system language (exact match): {Language}", exactMatch.Code);
            return exactMatch.Code;
        }
        
        // Then try primary language match (e.g., en-GB matches en)
        var primaryMatch = _supportedLanguages.FirstOrDefault(l =>
            l.Culture.TwoLetterISOLanguageName.Equals(systemPrimaryLanguage, StringComparison.OrdinalIgnoreCase));
        if (primaryMatch != null)
        {
            Log.Debug("Detected system language (primary match): {Language} for system {SystemLanguage}", 
                primaryMatch.Code, systemLanguage);
            return primaryMatch.Code;
        }
        
        // Fall back to English
        Log.Debug("No matching language found for system {SystemLanguage}, defaulting to English", systemLanguage);
        return "en";
    }
    
    /// <summary>
    /// Gets supported language by code
    /// </summary>
    public SupportedLanguage? GetSupportedLanguage(string code)
    {
        return _supportedLanguages.FirstOrDefault(l => 
            string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
    }
    
    /// <summary>
    /// Gets index of language by code
    /// </summary>
    public int GetLanguageIndex(string code)
    {
        for (int i = 0; i < _supportedLanguages.Length; i++)
        {
            if (string.Equals(_supportedLanguages[i].Code, code, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        // An unknown code yields index 0, which is English.
        return 0;
    }

    /// <summary>
    /// Initializes the localization manager and loads resources
    /// </summary>
    public void Initialize()
    {
        if (_isInitialized)
        {
            Log.Warning("LocalizationManager already initialized");
            return;
        }

        try
        {
            // Load base localization from embedded resources
            _localizer.Load(_currentCulture);
            
            // Load user overrides from external file if exists
            _userOverridesPath = Path.Combine(Application.StartupPath, "I18N.User.xml");
            // The path next to the executable is remembered even when the file is absent, so
            // SetLanguage can pick up a file added later.
            if (File.Exists(_userOverridesPath))
            {
                // Overrides load after the embedded base so their entries take priority.
                _localizer.LoadXML(_userOverridesPath, true);
                Log.Information("Loaded user translations from {Path}", _userOverridesPath);
            }

            _isInitialized = true;
            Log.Information("Localization initialized with culture: {Culture}", _currentCulture.TwoLetterISOLanguageName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to initialize localization, falling back to keys as text");
            // The flag is set even on failure, so a later call does not retry. Lookups then fall
            // back to the keys.
            _isInitialized = true; // Mark as initialized to prevent repeated attempts
        }
    }

    /// <summary>
    /// Sets current culture and reloads all translations
    /// </summary>
    public void SetLanguage(CultureInfo culture)
    {
        _currentCulture = culture;
        
        // The base translations for the new culture load first. User overrides are then merged
        // again on top, so they keep priority in every language.
        _localizer.Load(culture);
        
        // Re-load user overrides
        if (!string.IsNullOrEmpty(_userOverridesPath) && File.Exists(_userOverridesPath))
        {
            _localizer.LoadXML(_userOverridesPath, true);
        }
        
        // Forms are retranslated before the event fires, so handlers see the new text.
        UpdateAllForms();
        LanguageChanged?.Invoke(this, culture);
        
        Log.Debug("Language changed to {Culture}", culture.TwoLetterISOLanguageName);
    }

    /// <summary>
    /// Sets language by code (e.g., "en", "ru", "zh-CN", "pt-BR")
    /// </summary>
    public void SetLanguageByCode(string languageCode)
    {
        // A blank code means English.
        if (string.IsNullOrWhiteSpace(languageCode))
            languageCode = "en";
        
        try
        {
            // Any valid culture name is accepted, including ones missing from _supportedLanguages.
            // GetCultureInfo throws CultureNotFoundException for unknown names.
            var culture = CultureInfo.GetCultureInfo(languageCode);
            SetLanguage(culture);
        }
        catch (CultureNotFoundException)
        {
            Log.Warning("Culture not found for language code {LanguageCode}, falling back to English", languageCode);
            SetLanguage(new CultureInfo("en"));
        }
    }

    /// <summary>
    /// Registers a form to be updated when language changes
    /// </summary>
    public void RegisterForm(Form form)
    {
        // Registering the same form twice adds two entries, and it is then translated twice per
        // switch. Both entries are removed when it closes.
        _registeredForms.Add(new WeakReference<Form>(form));
        
        // Clean up dead references when form closes
        form.FormClosed += (s, e) =>
        {
            // This drops this form and any entries whose forms were already collected.
            _registeredForms.RemoveAll(wr => !wr.TryGetTarget(out var f) || f == form);
        };
    }

    /// <summary>
    /// Updates all registered forms with new translations
    /// </summary>
    private void UpdateAllForms()
    {
        // Collected forms are pruned before iterating.
        _registeredForms.RemoveAll(wr =>
            !wr.TryGetTarget(out var _));

        foreach (var wr in _registeredForms)
        {
            if (wr.TryGetTarget(out var form) && !form.IsDisposed)
            {
                ApplyTranslations(form);
            }
        }
    }

    /// <summary>
    /// Applies translations to a form and all its controls
    /// </summary>
    public void ApplyTranslations(Control control)
    {
        if (control == null) return;

        // Check if control has localization key in Tag
        if (control.Tag is string key && !string.IsNullOrEmpty(key))
        {
            // Every non-empty string Tag is treated as a key. A control that keeps other text in
            // Tag gets its Text replaced by that lookup.
            // SetLocalizationKey with a context stores "Context:Key"; keys themselves may hold ": ",
            // so only a colon followed directly by text after a one-word context splits.
            int sep = key.IndexOf(':');
            control.Text = sep > 0 && sep + 1 < key.Length && !char.IsWhiteSpace(key[sep + 1]) && key.IndexOf(' ', 0, sep) < 0
                ? Localize(key.Substring(sep + 1), key.Substring(0, sep))
                : Localize(key);
        }

        // Handle ToolStrip items
        if (control is ToolStrip toolStrip)
        {
            ApplyToToolStrip(toolStrip);
        }

        // Handle virtual list headers
        if (control is NpcgenListView virtualList)
        {
            ApplyToVirtualList(virtualList);
        }

        // Handle DataGridViewColumns
        if (control is DataGridView dataGridView)
        {
            ApplyToDataGridView(dataGridView);
        }

        // Handle ComboBox items
        if (control is ComboBox cb && cb.Tag is ComboBoxLocalizationInfo info)
        {
            ApplyToComboBox(cb, info);
        }

        // Recursively apply to child controls
        foreach (Control child in control.Controls)
        {
            ApplyTranslations(child);
        }
    }

    private void ApplyToToolStrip(ToolStrip ts)
    {
        foreach (ToolStripItem item in ts.Items)
        {
            ApplyToToolStripItem(item);
        }
    }

    private void ApplyToToolStripItem(ToolStripItem item)
    {
        if (item.Tag is string key && !string.IsNullOrEmpty(key))
        {
            item.Text = Localize(key);
        }

        // Handle dropdown items recursively
        if (item is ToolStripDropDownItem dropDownItem)
        {
            foreach (ToolStripItem subItem in dropDownItem.DropDownItems)
            {
                ApplyToToolStripItem(subItem);
            }
        }
    }

    /// <summary>
    /// Light-weight entry point for re-localizing existing column headers
    /// (NpcgenListView or DataGridView) without re-walking every control's
    /// text. Uses the column's localization key stored in Tag, or takes the
    /// current header text as the key when Tag is empty and stores it there,
    /// so repeated calls stay idempotent after a language switch.
    /// </summary>
    public void ApplyDataGridHeaders(Control root)
    {
        if (root == null) return;

        if (root is NpcgenListView virtualList)
        {
            ApplyToVirtualList(virtualList);
        }

        if (root is DataGridView dataGridView)
        {
            ApplyToDataGridView(dataGridView);
        }

        foreach (Control child in root.Controls)
        {
            ApplyDataGridHeaders(child);
        }
    }

    private void ApplyToVirtualList(NpcgenListView list)
    {
        foreach (ColumnHeader column in list.Columns)
        {
            // The Tag takes precedence. On the first call, the trimmed header text becomes the key
            // and is kept in Tag for later switches.
            var key = column.Tag as string ?? column.Text.Trim();
            column.Tag = key;
            column.Text = LocalizeGridHeader(key);
        }
    }

    private void ApplyToDataGridView(DataGridView dgv)
    {
        foreach (DataGridViewColumn column in dgv.Columns)
        {
            // Once a header has been localized we stash the original
            // key in Tag so that subsequent language switches still
            // find a valid lookup target even after HeaderText has
            // been overwritten with the translated string.
            var tag = column.Tag as string;
            if (string.IsNullOrEmpty(tag))
            {
                tag = (column.HeaderText ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(tag))
                    continue;
                column.Tag = tag;
            }

            column.HeaderText = LocalizeGridHeader(tag);
        }
    }

    /// <summary>
    /// Resolves a column header key. Probes the UI, Labels, Search, Errors and
    /// Groups contexts in that order and returns the first translation that
    /// differs from the key, then falls back to the default context.
    /// </summary>
    internal string LocalizeGridHeader(string key)
    {
        if (string.IsNullOrEmpty(key))
            return key;

        // Order matters: the first context whose translation differs from the key wins.
        var contexts = new[] { "UI", "Labels", "Search", "Errors", "Groups" };
        foreach (var ctx in contexts)
        {
            var translated = Localize(key, ctx);
            // The comparison is ordinal, so a translation identical to the key counts as missing
            // and the search moves on.
            if (!string.Equals(translated, key, StringComparison.Ordinal))
                return translated;
        }

        return Localize(key);
    }

    private void ApplyToComboBox(ComboBox cb, ComboBoxLocalizationInfo info)
    {
        var selectedIndex = cb.SelectedIndex;
        cb.Items.Clear();
        foreach (var item in info.ItemKeys)
        {
            cb.Items.Add(Localize(item, info.Context));
        }
        if (selectedIndex >= 0 && selectedIndex < cb.Items.Count)
        {
            cb.SelectedIndex = selectedIndex;
        }
    }

    /// <summary>
    /// Gets a localized string by key
    /// </summary>
    public string Localize(string key)
    {
        if (string.IsNullOrEmpty(key))
            return key;
        
        return _localizer.Localize((PlainString)key);
    }

    /// <summary>
    /// Gets a localized string by key with context
    /// </summary>
    public string Localize(string key, string context)
    {
        if (string.IsNullOrEmpty(key))
            return key;
        
        if (string.IsNullOrEmpty(context))
            return _localizer.Localize((PlainString)key);
        
        return _localizer.Context(context).Localize((PlainString)key);
    }

    /// <summary>
    /// Gets a localized format string by key
    /// </summary>
    public string LocalizeFormat(string key, params object[] args)
    {
        if (string.IsNullOrEmpty(key))
            return key;
        
        return _localizer.LocalizeFormat(key, args);
    }

    /// <summary>
    /// Gets a localized format string by key with context; named apart from LocalizeFormat so that
    /// a single string argument is not taken for a key with a context.
    /// </summary>
    public string LocalizeFormatIn(string context, string key, params object[] args)
    {
        if (string.IsNullOrEmpty(key))
            return key;
        
        if (string.IsNullOrEmpty(context))
            return _localizer.LocalizeFormat(key, args);
        
        return _localizer.Context(context).LocalizeFormat(key, args);
    }
}

/// <summary>
/// Helper class for ComboBox localization info
/// </summary>
public class ComboBoxLocalizationInfo
{
    public string[] ItemKeys { get; set; } = Array.Empty<string>();
    /// <summary>
    /// SetLocalizedItems always overwrites this default.
    /// </summary>
    public string Context { get; set; } = "ComboItems";

    public ComboBoxLocalizationInfo(params string[] keys)
    {
        ItemKeys = keys;
    }
}
