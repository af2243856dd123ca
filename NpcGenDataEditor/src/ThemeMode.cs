/*
 * Defines light and dark themes, numbered from 1, so a default zero value matches neither member.
 */
using NpcGenDataEditor;
using System.Windows.Forms;

namespace NpcGenDataEditor
{
    public enum ThemeMode
    {
        Light = 1,
        Dark = 2
    }
}
