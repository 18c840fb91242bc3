/*
 * Builds a profile URL from a chosen network and a username, with the Networks table supplying
 * both the choice options and the URL template. The username is trimmed and loses leading '@'
 * signs before validation and building. For WhatsApp it is treated as a phone number: it is
 * checked as one and passed through the phone cleaner, with any leading '+' removed, before it
 * fills the template.
 */
using Nfc.Core.Records;

using static Nfc.Records.Rules;

namespace Nfc.Records;

/// <summary>A social-network profile, built from a network and a username.</summary>
public sealed class SocialItem : UriRecordItem
{
    public const string TypeId = "social";

    private static readonly (string Key, string Label, string Template)[] Networks =
    [
        ("facebook", "Facebook", "https://www.facebook.com/{0}"),
        ("instagram", "Instagram", "https://www.instagram.com/{0}"),
        ("x", "X (Twitter)", "https://x.com/{0}"),
        ("linkedin", "LinkedIn", "https://www.linkedin.com/in/{0}"),
        ("tiktok", "TikTok", "https://www.tiktok.com/@{0}"),
        ("youtube", "YouTube", "https://www.youtube.com/@{0}"),
        ("github", "GitHub", "https://github.com/{0}"),
        ("telegram", "Telegram", "https://t.me/{0}"),
        ("snapchat", "Snapchat", "https://www.snapchat.com/add/{0}"),
        ("whatsapp", "WhatsApp", "https://wa.me/{0}"),
    ];

    public SocialItem() : base(TypeId, "t_social", [
        FieldRow.Of(FieldModel.Choice("network", "f_network", Networks.Select(n => new ChoiceOption(n.Key, n.Label)))),
        FieldRow.Of(new FieldModel("username", "f_username")),
    ])
    {
    }

    private string Name => Get("username").Trim().TrimStart('@');

    public override IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        Rules.Required(errors, Name, "f_username");
        // Whitespace is reported first, and the WhatsApp phone check runs only when there is none
        // and the name is non-empty.
        if (Name.Any(char.IsWhiteSpace))
            errors.Add(T("v_no_spaces"));
        else if (Get("network") == "whatsapp" && Name.Length > 0 && !Rules.IsPhone(Name))
            errors.Add(T("v_phone", Name));
        return errors;
    }

    protected override string BuildUri()
    {
        // The '+' is stripped after cleaning because the wa.me template takes bare digits: if
        // cleaning gives "+15551234567", the URL ends in /15551234567.
        var user = Get("network") == "whatsapp" ? Rules.CleanPhone(Name).TrimStart('+') : Name;
        // First throws when the network key matches no row, so the choice value must be one of the
        // Networks keys.
        return string.Format(Networks.First(n => n.Key == Get("network")).Template, Rules.Esc(user));
    }
}
