/*
 * Turns document state into status-bar text, window titles, command availability and empty-grid
 * messages without touching any control. Callers pass plain flags, such as whether a document is
 * loaded or dirty, plus a localize delegate taking a text and a module name, so the rules work
 * with any localization source. Resolve picks a DocumentStatusKind, which FormatStatusText and
 * FormatStatusTooltip then turn into text. ContentEmptyStatePresenter follows the same
 * resolve-then-format pattern for grid placeholders. WindowTitlePresenter reads the running
 * assembly's version, trims it and builds the title around the loaded path.
 */
using System;
using System.Windows.Forms;

namespace NpcGenDataEditor
{
    public static class DocumentStatusPresenter
    {
        /// <summary>
        /// Resolves status to show: transient states win while set. Otherwise Loaded vs Modified
        /// comes from dirty/unsaved state for the loaded document.
        /// </summary>
        public static DocumentStatusKind Resolve(bool hasLoadedDocument, bool isDirty, DocumentStatusKind transient = DocumentStatusKind.Unloaded)
        {
            // Any transient kind other than Unloaded, Loaded or Modified overrides the document's
            // own state. Example: transient Saving with a dirty loaded document still yields
            // Saving, not Modified. Passing Unloaded, Loaded or Modified as the transient falls
            // through to the computed state.
            switch (transient)
            {
                case DocumentStatusKind.Loading:
                case DocumentStatusKind.Saving:
                case DocumentStatusKind.FailedLoad:
                case DocumentStatusKind.FailedSave:
                case DocumentStatusKind.Saved:
                    return transient;
            }

            // Without a loaded document the dirty flag is ignored.
            if (!hasLoadedDocument)
                return DocumentStatusKind.Unloaded;

            return isDirty ? DocumentStatusKind.Modified : DocumentStatusKind.Loaded;
        }

        /// <summary>
        /// Null, empty and whitespace-only paths all become an empty string; any other path is
        /// returned untouched, without trimming.
        /// </summary>
        public static string PathTextBoxValue(string loadedPath)
        {
            return string.IsNullOrWhiteSpace(loadedPath) ? string.Empty : loadedPath;
        }

        public static string FormatStatusText(
            DocumentStatusKind kind,
            int? version,
            string loadedPath,
            Func<string, string, string> localize)
        {
            if (localize == null)
                throw new ArgumentNullException(nameof(localize));

            // Only Loaded and Modified get the version suffix. Loaded also serves as the fallback
            // for any enum value not listed.
            switch (kind)
            {
                case DocumentStatusKind.Unloaded:
                    return localize("File: Unloaded", "Status");
                case DocumentStatusKind.Loading:
                    return localize("File: Loading", "Status");
                case DocumentStatusKind.Saving:
                    return localize("File: Saving", "Status");
                case DocumentStatusKind.Saved:
                    return localize("File: Saved", "Status");
                case DocumentStatusKind.FailedLoad:
                    return localize("File: Load failed", "Status");
                case DocumentStatusKind.FailedSave:
                    return localize("File: Save failed", "Status");
                case DocumentStatusKind.Modified:
                    return FormatCompact(localize("File: Modified", "Status"), version);
                case DocumentStatusKind.Loaded:
                default:
                    return FormatCompact(localize("File: Loaded", "Status"), version);
            }
        }

        public static string FormatStatusTooltip(
            DocumentStatusKind kind,
            int? version,
            string loadedPath,
            Func<string, string, string> localize)
        {
            // Example: Loaded with version 7 and path a.dat gives the localized "File: Loaded · v7
            // — a.dat". With no path, the tooltip equals the status text.
            var status = FormatStatusText(kind, version, loadedPath, localize);
            if (string.IsNullOrWhiteSpace(loadedPath))
                return status;

            return status + " — " + loadedPath;
        }

        /// <summary>
        /// Delete-style actions need both a document and a selected item, whereas the error scan
        /// and adding need only a document.
        /// </summary>
        public static bool IsDestructiveActionAllowed(bool hasDocument, bool hasSelection)
        {
            return hasDocument && hasSelection;
        }

        public static bool IsErrorsScanAllowed(bool hasDocument)
        {
            return hasDocument;
        }

        public static bool IsAddCreateAllowed(bool hasDocument)
        {
            return hasDocument;
        }

        /// <summary>
        /// Example: prefix "File: Loaded" with version 12 becomes "File: Loaded · v12"; a null
        /// version returns the prefix unchanged.
        /// </summary>
        private static string FormatCompact(string prefix, int? version)
        {
            if (!version.HasValue)
                return prefix;

            return string.Format("{0} · v{1}", prefix, version.Value);
        }
    }

    /// <summary>
    /// Builds the WinForms title-bar text for the editor window.
    /// </summary>
    public static class WindowTitlePresenter
    {
        /// <summary>
        /// Trims trailing <c>.0</c> components from a file/product version string while it has
        /// more than three components, so <c>1.4.3.0</c> reads as <c>1.4.3</c> while <c>2.1.0</c>
        /// is left intact. Empty input yields an empty string so the caller can omit the
        /// version segment.
        /// </summary>
        public static string FormatAppVersion(string fileOrProductVersion)
        {
            if (string.IsNullOrWhiteSpace(fileOrProductVersion))
                return string.Empty;

            var value = fileOrProductVersion.Trim();
            while (value.EndsWith(".0", StringComparison.Ordinal))
            {
                var dots = 0;
                for (var i = 0; i < value.Length; i++)
                {
                    if (value[i] == '.')
                        dots++;
                }

                // Never collapse a three-component release (e.g. 2.1.0 -> 2.1).
                if (dots <= 2)
                    break;

                value = value.Substring(0, value.Length - 2);
            }

            return value;
        }

        /// <summary>
        /// Reads the current executing assembly's file version. Falls back to its assembly
        /// version if the file version is not discoverable. Returns empty on any failure so
        /// callers can degrade gracefully rather than crash.
        /// </summary>
        public static string ReadAuthoritativeAppVersion()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var path = asm.Location;
                // Location can be empty for an assembly that was not loaded from a file, so the
                // path is checked before asking for file version info.
                if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
                {
                    var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                    if (!string.IsNullOrWhiteSpace(info.FileVersion))
                        return info.FileVersion;

                    if (!string.IsNullOrWhiteSpace(info.ProductVersion))
                        return info.ProductVersion;
                }

                // This assembly version is the last resort, used when there is no usable path or
                // the file has neither a file nor a product version.
                var name = asm.GetName().Version;
                if (name != null)
                    return name.ToString();
            }
            catch
            {
                // Intentional degrade path: the title still shows program/beta.
            }

            return string.Empty;
        }

        /// <param name="loadedPath">Current NPCGEN.DAT path, or empty when none is loaded.</param>
        /// <param name="isDirty">True when unsaved modifications exist.</param>
        /// <param name="appVersion">App version, e.g. "2.1.0". Empty omits the version segment.</param>
        /// <param name="localize">Returns the localized form for a text/module pair.</param>
        public static string Format(string loadedPath, bool isDirty, string appVersion, Func<string, string, string> localize)
        {
            if (localize == null)
                throw new ArgumentNullException(nameof(localize));

            var program = localize("Npcgen editor for PW", "Title");
            var beta = localize("Beta", "Title");
            var version = FormatAppVersion(appVersion);
            // The " v" prefix is added here, so appVersion should be passed without a leading "v".
            var suffix = string.IsNullOrEmpty(version)
                ? program + " — " + beta
                : program + " v" + version + " — " + beta;

            // With no path the title is just the program and Beta segment, and the dirty marker is
            // never shown.
            if (string.IsNullOrWhiteSpace(loadedPath))
                return suffix;

            var path = loadedPath.Trim();
            if (isDirty)
                path += " *";

            // Example: path "a.dat", dirty, version "2.1.0" gives "a.dat *  —  Npcgen editor for
            // PW v2.1.0 — Beta" before localization. The path is separated from the rest by double
            // spaces around the dash.
            return path + "  —  " + suffix;
        }
    }

    /// <summary>
    /// Shared wording policy for grid/body empty states (file/section/search/no-workspace).
    /// </summary>
    public static class ContentEmptyStatePresenter
    {
        public static ContentEmptyStateKind ResolveGridEmpty(
            bool hasDocument,
            int rowCount,
            bool isSearchContext = false,
            bool searchWasRun = false)
        {
            // Checks run in priority order: a missing document wins over everything, then a search
            // that ran and found no rows, then any other zero-row case.
            if (!hasDocument)
                return ContentEmptyStateKind.NoFileLoaded;

            // A search context with zero rows where no search has run yet reports EmptySection,
            // not SearchNoMatches.
            if (isSearchContext
                && searchWasRun
                && rowCount == 0)
            {
                return ContentEmptyStateKind.SearchNoMatches;
            }

            if (rowCount == 0)
                return ContentEmptyStateKind.EmptySection;

            return ContentEmptyStateKind.None;
        }

        public static string FormatMessage(
            ContentEmptyStateKind kind,
            Func<string, string, string> localize)
        {
            if (localize == null)
                throw new ArgumentNullException(nameof(localize));

            // The two error kinds are looked up in the Errors module and the rest in EmptyState.
            // None and any unlisted kind give an empty string. ResolveGridEmpty never returns the
            // error or disconnected kinds, so those reach this method only from other callers.
            switch (kind)
            {
                case ContentEmptyStateKind.NoFileLoaded:
                    return localize("No file loaded. Click Open or press Ctrl+O.", "EmptyState");
                case ContentEmptyStateKind.EmptySection:
                    return localize("This section is empty.", "EmptyState");
                case ContentEmptyStateKind.SearchNoMatches:
                    return localize("Nothing matched the search.", "EmptyState");
                case ContentEmptyStateKind.ErrorsNotChecked:
                    return localize("Errors not checked yet.", "Errors");
                case ContentEmptyStateKind.ErrorsNoneAfterScan:
                    return localize("No errors found.", "Errors");
                case ContentEmptyStateKind.DisconnectedWithUnsaved:
                    return localize("PRISAREN disconnected. Unsaved edits are preserved.", "EmptyState");
                default:
                    return string.Empty;
            }
        }
    }
}
