/*
 * Reads a link from the localized strings and opens it through the given window's launcher,
 * falling back to a fixed address when the string is not an absolute URI.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Nfc.Core.Localization;

namespace App.Avalonia
{
    public static class Shop
    {
        public static Uri Url
        {
            get
            {
                var raw = Translator.T("lic_buy_url");
                // Relative or malformed text fails TryCreate, so the constant address is used
                // instead.
                return Uri.TryCreate(raw, UriKind.Absolute, out var uri)
                    ? uri!
                    : new Uri("https://tag.norrelor.example");
            }
        }

        public static async Task OpenAsync(TopLevel? topLevel)
        {
            // Without a top level there is no launcher, so this returns without opening anything.
            if (topLevel == null) return;
            try { await topLevel.Launcher.LaunchUriAsync(Url); }
            catch { }
        }
    }
}
