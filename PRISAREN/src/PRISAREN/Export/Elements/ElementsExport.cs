/*
 * Declares three enums; members take implicit values from zero in order.
 */
namespace PRISAREN.Export.Elements
{
  public enum ExportUsageSourceStatus
  {
    Included,
    NotLoaded,
    NotApplicable,
  }

  public enum ExportEnumKind
  {
    Value,
    Flags,
    Dynamic,
  }

  /// <summary>
  /// No members are declared, so only the default zero value exists.
  /// </summary>
  public enum ExportValueType
  {
  }
}
