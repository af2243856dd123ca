using System;
using System.Windows.Forms;

namespace NpcGenDataEditor.Localization;

/// <summary>
/// Extension methods for easier localization of controls and strings
/// </summary>
public static class LocalizationExtensions
{
    private static LocalizationManager L => LocalizationManager.Instance;
    
    /// <summary>
    /// Localizes a string key
    /// </summary>
    public static string T(this string key)
    {
        return L.Localize(key);
    }
    
    /// <summary>
    /// Localizes a string key with context
    /// </summary>
    public static string T(this string key, string context)
    {
        return L.Localize(key, context);
    }
    
    /// <summary>
    /// Localizes a format string
    /// </summary>
    public static string TF(this string key, params object[] args)
    {
        return L.LocalizeFormat(key, args);
    }
    
    /// <summary>
    /// Sets control's Tag to localization key and marks it for localization
    /// </summary>
    public static T SetLocalizationKey<T>(this T control, string key) where T : Control
    {
        // Any string Tag is read back as a key by ApplyTranslations on every language switch.
        control.Tag = key;
        control.Text = L.Localize(key);
        return control;
    }
    
    /// <summary>
    /// Sets control's Tag to localization key with context
    /// </summary>
    public static T SetLocalizationKey<T>(this T control, string key, string context) where T : Control
    {
        // The Tag holds the combined "context:key" text.
        control.Tag = $"{context}:{key}";
        control.Text = L.Localize(key, context);
        return control;
    }
    
    /// <summary>
    /// Localizes ComboBox items
    /// </summary>
    public static ComboBox SetLocalizedItems(this ComboBox cb, string context, params string[] keys)
    {
        // This replaces any previous Tag with the key list, so ApplyTranslations can rebuild the
        // items after a language switch.
        cb.Tag = new ComboBoxLocalizationInfo(keys) { Context = context };
        // Clear resets the selection. The index is restored only while it is still in range;
        // otherwise it stays -1.
        var selectedIndex = cb.SelectedIndex;
        cb.Items.Clear();
        foreach (var key in keys)
        {
            cb.Items.Add(L.Localize(key, context));
        }
        if (selectedIndex >= 0 && selectedIndex < cb.Items.Count)
        {
            cb.SelectedIndex = selectedIndex;
        }
        return cb;
    }
    
    /// <summary>
    /// Sets ToolStripItem Tag to localization key
    /// </summary>
    public static T SetToolStripLocalizationKey<T>(this T item, string key) where T : ToolStripItem
    {
        // ToolStripItems are not Controls. ApplyToToolStripItem reads this Tag through the owning
        // ToolStrip.
        item.Tag = key;
        item.Text = L.Localize(key);
        return item;
    }
}
