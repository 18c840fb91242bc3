/*
 * Builds a video URI from either a platform id or a direct link. The same link test drives both
 * validation and building: input containing "://", or the "other" platform, is checked as a web
 * URL. Anything else is treated as a YouTube or Vimeo id and placed, escaped, into that site's
 * watch URL.
 */
using Nfc.Core.Records;

using static Nfc.Records.Rules;

namespace Nfc.Records;

/// <summary>A video by platform id, or a direct link.</summary>
public sealed class VideoItem : UriRecordItem
{
    public const string TypeId = "video";

    public VideoItem() : base(TypeId, "t_video", [
        FieldRow.Of(FieldModel.Choice("platform", "f_platform", [
            new ChoiceOption("youtube", "YouTube"),
            new ChoiceOption("vimeo", "Vimeo"),
            new ChoiceOption("other", "o_other_link")])),
        FieldRow.Of(new FieldModel("video", "f_video"))
    ])
    {
    }

    /// <summary>
    /// Get(TypeId) reads the "video" field because TypeId equals that key; text containing "://"
    /// counts as a link whatever platform is picked, so a pasted YouTube URL is kept as a link.
    /// </summary>
    private bool IsLink => Get(TypeId).Contains("://") || Get("platform") == "other";

    public override IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        var value = Get(TypeId).Trim();
        if (IsLink)
        {
            if (!Rules.TryWebUrl(value, out _))
                errors.Add(T("v_url"));
        }
        else
        {
            Rules.Required(errors, value, "f_video");
            // Ids may not contain whitespace.
            if (value.Any(char.IsWhiteSpace))
                errors.Add(T("v_no_spaces"));
        }
        return errors;
    }

    protected override string BuildUri()
    {
        var value = Get(TypeId).Trim();
        if (IsLink)
            return Rules.TryWebUrl(value, out var web) ? web : value;
        return Get("platform") == "vimeo"
            ? "https://vimeo.com/" + Rules.Esc(value)
            : "https://www.youtube.com/watch?v=" + Rules.Esc(value);
    }
}
