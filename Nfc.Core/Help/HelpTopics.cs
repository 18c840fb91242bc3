using System.Reflection;

namespace Nfc.Core.Help;

/// <summary>
/// Stable identifiers for the topics the application links to, collected here so a heading in
/// the manual can be renamed without the buttons that open it all breaking at once.
///
/// Every identifier here must resolve to a heading in <b>every</b> language — the alternative
/// is a help button that scrolls to nothing.
/// </summary>
public static class HelpTopics
{
    /// <summary>
    /// All collects every public const here by reflection, so a new topic needs only this one line;
    /// a const of any other type would make All's string cast throw when the class is first used.
    /// </summary>
    public const string GettingStarted = "getting-started";
    public const string Readers = "readers";
    public const string License = "demo-license";
    public const string Workspace = "workspace";
    public const string PhonePreview = "phone-preview";
    public const string RecordTypes = "record-types";
    public const string UrlMirror = "url-mirror";
    public const string Writing = "writing";
    public const string Series = "write-series";
    public const string Protection = "protection";
    public const string ProtectionCounter = "protection-counter";
    public const string ProtectionAdvanced = "protection-advanced";
    public const string ProtectionConfigLock = "protection-cfglock";
    public const string Reading = "reading";
    public const string Inspector = "inspector";
    /// <summary>
    /// The value, not the field name, must match the heading, so renaming the field is harmless but
    /// changing the string breaks the link in every language.
    /// </summary>
    public const string Clone = "inspector-clone";
    public const string InspectorMifare = "inspector-mifare";
    public const string Tags = "tags";
    public const string Files = "files";
    public const string Settings = "settings";
    public const string Shortcuts = "shortcuts";
    public const string Diagnostics = "diagnostics";
    public const string Troubleshooting = "troubleshooting";

    /// <summary>Everything the application links to.</summary>
    public static IReadOnlyList<string> All { get; } =
        typeof(HelpTopics).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.IsLiteral)
            .Select(f => (string)f.GetRawConstantValue()!)
            .ToList();
}
