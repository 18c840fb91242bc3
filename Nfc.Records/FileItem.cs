/*
 * Stores a link to a downloadable file, accepting http, https, ftp and ftps, and shows the file
 * name from the link's path as its summary.
 */
using System.IO;

using Nfc.Core.Records;

using static Nfc.Records.Rules;

namespace Nfc.Records;

/// <summary>A download-page link for any file. The tag holds the address, never the file.</summary>
public sealed class FileItem : UriRecordItem
{
    public const string TypeId = "file";

    public FileItem() : base(TypeId, "t_file", [
        FieldRow.Of(new FieldModel("fileUrl", "f_file_url"))
    ])
    {
    }

    public override IReadOnlyList<string> Validate() =>
        Rules.TryWebUrl(Get("fileUrl"), out _, "http", "https", "ftp", "ftps")
            ? []
            : [T("v_url")];

    /// <summary>
    /// When the URL fails the check, the raw field text is used as-is, so a URI is produced even
    /// for input Validate rejects.
    /// </summary>
    protected override string BuildUri() =>
        Rules.TryWebUrl(Get("fileUrl"), out var value, "http", "https", "ftp", "ftps") ? value : Get("fileUrl");

    public override string Summary
    {
        get
        {
            var preview = PreviewText;
            // An empty preview falls back to the base summary before any Uri is built.
            if (preview.Length == 0)
                return base.Summary;
            var name = Path.GetFileName(new Uri(preview).AbsolutePath);
            // Percent-escapes are decoded and the name is cut to 48 characters, so
            // .../docs/report%20v2.pdf shows "report v2.pdf"; a path ending in '/' gives an empty
            // name and the base summary.
            return name.Length > 0 ? Rules.Truncate(Uri.UnescapeDataString(name), 48) : base.Summary;
        }
    }
}
