namespace Nfc.Licensing;

/// <summary>A license file (.lic/.txt) as issued: "Name: ..." and "Key: ..." lines, other lines ignored.</summary>
public static class LicenseFile
{
    public static bool TryParse(string text, out string name, out string key)
    {
        name = key = "";
        foreach (var line in text.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon < 0)
                continue;
            var value = line[(colon + 1)..].Trim();
            switch (line[..colon].Trim().ToLowerInvariant())
            {
                case "name": name = value; break;
                case "key": key = value; break;
            }
        }
        return name.Length > 0 && key.Length > 0;
    }
}
