/*
 * Converts workspace configs to and from indented camelCase JSON, leaving out null properties and
 * not escaping non-ASCII characters. Parse wraps JSON syntax errors and rejects a null document, a
 * foreign format tag or a newer version, each as a ConfigException with a translated message.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nfc.Core.Config;

public class ConfigException(string message, Exception? inner = null) : NfcException(message, inner);

public static class WorkspaceConfigSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Serialize(WorkspaceConfig config) => JsonSerializer.Serialize(config, Options);

    public static WorkspaceConfig Parse(string json)
    {
        WorkspaceConfig? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<WorkspaceConfig>(json, Options);
        }
        catch (JsonException ex)
        {
            throw new ConfigException(Nfc.Core.Localization.Translator.T("cfg_bad_json"), ex);
        }

        if (parsed is null || parsed.Format != WorkspaceConfig.FormatId)
            throw new ConfigException(Nfc.Core.Localization.Translator.T("cfg_not_ours"));

        if (parsed.Version > WorkspaceConfig.CurrentVersion)
            throw new ConfigException(Nfc.Core.Localization.Translator.T("cfg_newer", parsed.Version));

        // Missing item lists and value dictionaries become empty ones, so callers can iterate
        // without null checks; versions up to the current one are otherwise returned as read.
        return parsed with { Items = [.. (parsed.Items ?? []).Select(i => i with { Values = i.Values ?? [] })] };
    }
}
