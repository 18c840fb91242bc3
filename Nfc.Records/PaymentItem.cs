/*
 * Builds an https payment link for PayPal.me, Revolut.me or a user-supplied URL, from the
 * provider, account, amount and currency fields. Validate and BuildUri branch on the same provider
 * value. A custom provider checks only that the account is a web URL. The others require a
 * non-empty account without whitespace. Only PayPal reads the amount and currency, which are
 * appended to the link.
 */
using Nfc.Core.Records;
using System.Text.RegularExpressions;

using static Nfc.Records.Rules;

namespace Nfc.Records;

/// <summary>A payment request — PayPal, Revolut or a custom link — as an https URI.</summary>
public sealed class PaymentItem : UriRecordItem
{
    public const string TypeId = "payment";

    public PaymentItem() : base(TypeId, "t_payment", [
        FieldRow.Of(
            FieldModel.Choice("provider", "f_provider", [
                new ChoiceOption("paypal", "PayPal.me"),
                new ChoiceOption("revolut", "Revolut.me"),
                new ChoiceOption("custom", "o_custom_link")])),
        FieldRow.Of(new FieldModel("account", "f_payment_account")),
        FieldRow.Of(new FieldModel("amount", "f_amount"),
            new FieldModel("currency", "f_currency", defaultValue: "EUR"))
    ])
    {
    }

    public override IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        var provider = Get("provider");
        // This returns early, so a custom link never has its amount or currency checked.
        if (provider == "custom")
        {
            if (!Rules.TryWebUrl(Get("account"), out _))
                errors.Add(T("v_url"));
            return errors;
        }

        Rules.Required(errors, Get("account"), "f_payment_account");
        if (Get("account").Any(char.IsWhiteSpace))
            errors.Add(T("v_no_spaces"));

        var amount = Get("amount");
        // Only a non-blank PayPal amount is checked. The currency is checked only after the amount
        // passes, so a bad amount reports one error, not two.
        if (provider == "paypal" && amount.Trim().Length > 0)
        {
            if (!Rules.TryNumber(amount, out var value) || value <= 0)
                errors.Add(T("v_amount"));
            else if (!Regex.IsMatch(Get("currency").Trim(), "^[A-Za-z]{3}$"))
                errors.Add(T("v_currency"));
        }
        return errors;
    }

    protected override string BuildUri()
    {
        var account = Get("account").Trim();
        switch (Get("provider"))
        {
            case "custom":
                // When TryWebUrl succeeds, its output is used; otherwise the trimmed account text
                // is returned unchanged.
                return Rules.TryWebUrl(account, out var web) ? web : account;
            case "revolut":
                // A leading @ is dropped from the handle, so "@shop" and "shop" build the same
                // link.
                return "https://revolut.me/" + Rules.Esc(account.TrimStart('@'));
            // Any provider other than custom or revolut, including an empty one, builds a PayPal
            // link.
            default:
                var uri = "https://www.paypal.me/" + Rules.Esc(account);
                if (Get("amount").Trim().Length > 0 && Rules.TryNumber(Get("amount"), out var value))
                    uri += "/" + Rules.Num(value) + Get("currency").Trim().ToUpperInvariant();
                return uri;
        }
    }
}
