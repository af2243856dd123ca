namespace NpcGenDataEditor;

/// <summary>
/// Reasons for showing the contextual empty-state placeholder.
/// </summary>
public enum ContentEmptyStateKind
{
    /// <summary>
    /// None means no placeholder is shown.
    /// </summary>
    None,
    NoFileLoaded,
    EmptySection,
    SearchNoMatches,
    ErrorsNotChecked,
    ErrorsNoneAfterScan,
    DisconnectedWithUnsaved,
}
