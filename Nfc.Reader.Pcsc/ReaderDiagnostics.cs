/*
 * Builds a plain-text support report in Polish by running section writers in a fixed order over
 * one shared StringBuilder. The sections are a header with runtime and control-code details, a
 * live PC/SC probe, a USB inventory, the recorded APDU history and recent application log lines.
 * The PC/SC probe opens a system context and lists the readers. For each reader it reads the
 * status, connects shared when a tag is present or direct otherwise, then queries attributes, Part
 * 10 features, escape commands and, on a shared connection, read-only tag commands. Most probe
 * steps catch their own failures and write them as report lines, so later steps still run.
 */
using Nfc.Core.Diagnostics;
using Nfc.Reader.Hid;
using PCSC;
using PCSC.Exceptions;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Nfc.Reader.Pcsc;

public static class ReaderDiagnostics
{
    /// <summary>
    /// Read in this order for every connected reader; the Name is the printed label, left-padded to
    /// 22 columns. An attribute that throws PCSCException or returns no bytes leaves no line in the
    /// report.
    /// </summary>
    private static readonly (string Name, SCardAttribute Attribute)[] ProbeAttributes =
    {
        ("VendorName", SCardAttribute.VendorName),
        ("VendorIfdType", SCardAttribute.VendorIfdType),
        ("VendorIfdVersion", SCardAttribute.VendorIfdVersion),
        ("VendorIfdSerialNo", SCardAttribute.VendorIfdSerialNo),
        ("DeviceFriendlyName", SCardAttribute.DeviceFriendlyName),
        ("DeviceSystemName", SCardAttribute.DeviceSystemName),
        ("ChannelId", SCardAttribute.ChannelId),
        ("MaxInput", SCardAttribute.MaxInput),
        ("CurrentProtocolType", SCardAttribute.CurrentProtocolType),
        ("AtrString", SCardAttribute.AtrString),
    };

    /// <summary>
    /// Expression-bodied, so the OS check runs on each access. The value is printed in the header
    /// and passed with an empty input buffer to Control by ProbePart10Features.
    /// </summary>
    public static nint GetFeatureRequestControlCode
        => OperatingSystem.IsWindows() ? 0x00313520 : 0x42000D48;

    /// <summary>
    /// Sent through Control with AcsReaderSignal.EscapeControlCode rather than Transmit, so they
    /// reach the reader even without a tag. The label is printed as-is, padded to 46 columns.
    /// </summary>
    private static readonly (string Label, byte[] Apdu)[] EscapeProbes =
    {
        ("ACS Firmware Version (E0 00 00 18 00)", new byte[] { 0xE0, 0x00, 0x00, 0x18, 0x00 }),
        ("ACS Serial Number (E0 00 00 33 00)", new byte[] { 0xE0, 0x00, 0x00, 0x33, 0x00 }),
        ("ACS PICC Operating Parameter (E0 00 00 20 00)", new byte[] { 0xE0, 0x00, 0x00, 0x20, 0x00 }),
        ("ACS Auto PICC Polling (E0 00 00 21 00)", new byte[] { 0xE0, 0x00, 0x00, 0x21, 0x00 }),
        ("ACS Read/Write Speed (E0 00 00 24 00)", new byte[] { 0xE0, 0x00, 0x00, 0x24, 0x00 }),
        ("Pseudo-APDU Firmware via Escape (FF 00 48 00 00)", new byte[] { 0xFF, 0x00, 0x48, 0x00, 0x00 }),
    };

    /// <summary>
    /// Sent in this order by ProbeTagOnReader, only on a shared connection. TransmitProbe catches
    /// each failure separately, so a rejected command does not stop the ones after it.
    /// </summary>
    private static readonly (string Label, byte[] Apdu)[] StandardTagProbes =
    {
        ("GET DATA – UID (FF CA 00 00 00)", new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 }),
        ("GET DATA – ATS (FF CA 01 00 00)", new byte[] { 0xFF, 0xCA, 0x01, 0x00, 0x00 }),
        ("Get Firmware Version (FF 00 48 00 00)", new byte[] { 0xFF, 0x00, 0x48, 0x00, 0x00 }),
        ("READ BINARY 16 B @ 0x00 (FF B0 00 00 10)", new byte[] { 0xFF, 0xB0, 0x00, 0x00, 0x10 }),
        ("READ BINARY 4 B @ 0x00 (FF B0 00 00 04)", new byte[] { 0xFF, 0xB0, 0x00, 0x00, 0x04 }),
        ("READ BINARY 4 B @ 0x03 CC (FF B0 00 03 04)", new byte[] { 0xFF, 0xB0, 0x00, 0x03, 0x04 }),
        ("READ BINARY 16 B @ 0x04 (FF B0 00 04 10)", new byte[] { 0xFF, 0xB0, 0x00, 0x04, 0x10 }),
    };

    public static string BuildSupportReport(
        string appVersion,
        string licenseSummary,
        string? selectedReader = null,
        ApduLog? apduLog = null,
        AppLog? appLog = null)
    {
        // The section order below matches the section numbers 1 to 4 printed in the headings, with
        // the header first.
        var sb = new StringBuilder();
        WriteHeader(sb, appVersion, licenseSummary, selectedReader);
        // A failure to reach the PC/SC service only ends this section early; the USB, APDU and log
        // sections are still written.
        ProbePcsc(sb, selectedReader);
        WriteUsbSection(sb, UsbInventory.Enumerate(), UsbInventory.ProbeIcReader());
        // Passing null for either log falls back to the shared process-wide instance, so callers
        // normally omit both.
        WriteApduSection(sb, apduLog ?? ApduLog.Shared);
        WriteAppLogSection(sb, appLog ?? AppLog.Shared);
        return sb.ToString();
    }

    public static void WriteUsbSection(StringBuilder sb, IReadOnlyList<UsbDeviceSummary> devices, string? icReaderProbe)
    {
        sb.AppendLine("------------------------------------------------------------------------");
        sb.AppendLine($"2. URZĄDZENIA USB SPOZA PC/SC – HID / PORTY SZEREGOWE ({devices.Count})");
        sb.AppendLine("------------------------------------------------------------------------");

        // Only devices classified as anything other than NotNfc are listed as candidates; the full
        // list follows later regardless.
        var candidates = devices.Where(d => d.Classification.Support != NfcDeviceSupport.NotNfc).ToList();
        sb.AppendLine($"Możliwe czytniki NFC/RFID ({candidates.Count}):");
        if (candidates.Count == 0)
        {
            sb.AppendLine("  (brak)");
        }

        foreach (var device in candidates)
        {
            // A support value not matched here yields an empty verdict, so the line shows only the
            // device name and a colon.
            var verdict = device.Classification.Support switch
            {
                NfcDeviceSupport.KeyboardWedge =>
                    "NIEOBSŁUGIWANY – czytnik UID w trybie klawiatury, nie zapisuje tagów",
                NfcDeviceSupport.SerialBridge =>
                    "port szeregowy – ewentualny moduł NFC (PN532/RC522) nieobsługiwany",
                NfcDeviceSupport.PcscReader =>
                    "czytnik PC/SC – powinien być widoczny w sekcji 1",
                _ => "",
            };
            sb.AppendLine($"  * {device.Classification.Name}: {verdict}");
            if (device.Classification.Note.Length > 0)
            {
                sb.AppendLine($"      {device.Classification.Note}");
            }

            // The serial suffix is added only for a non-null, non-empty serial; otherwise the
            // interface list ends the line.
            var serial = device.SerialNumber is { Length: > 0 } ? "; S/N " + device.SerialNumber : "";
            sb.AppendLine($"      Interfejsy: {string.Join("; ", device.Interfaces)}{serial}");
        }

        // The probe result is optional; null means no probe result was supplied, and the line is
        // left out entirely.
        if (icReaderProbe != null)
        {
            sb.AppendLine($"  Sonda FFFF:0035 (HID Feature): {icReaderProbe}");
        }

        sb.AppendLine();
        sb.AppendLine("Wszystkie urządzenia:");
        if (devices.Count == 0)
        {
            sb.AppendLine("  (brak danych – system nieobsługiwany przez spis albo brak dostępu)");
        }

        foreach (var device in devices)
        {
            // Blank parts are dropped and identical manufacturer and product strings collapse to
            // one. For example, "X" and "X" print as "X", and two blanks print as "(bez nazwy)".
            var name = string.Join(
                " ",
                new[] { device.Manufacturer, device.Product }
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct());
            sb.AppendLine($"  {device.VidPid}  {(name.Length > 0 ? name : "(bez nazwy)")}  [{string.Join("; ", device.Interfaces)}]");
        }

        sb.AppendLine();
    }

    public static void WriteHeader(StringBuilder sb, string appVersion, string licenseSummary, string? selectedReader)
    {
        sb.AppendLine("========================================================================");
        sb.AppendLine("  NFC Tag Creator Studio – Raport diagnostyczny dla wsparcia (Support)");
        sb.AppendLine("========================================================================");
        // Formatting with the invariant culture keeps timestamps and hex codes identical
        // regardless of the machine's regional settings.
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"Czas (UTC):          {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC"));
        // The zzz specifier adds the local UTC offset, so support can line this up with the UTC
        // line above.
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"Czas lokalny:        {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}"));
        sb.AppendLine($"Wersja programu:     {appVersion}");
        sb.AppendLine($"Tryb licencji:       {licenseSummary}");
        sb.AppendLine($"System operacyjny:   {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        sb.AppendLine($"Środowisko .NET:     {RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture})");
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"IOCTL Escape (3500): 0x{AcsReaderSignal.EscapeControlCode:X8}"));
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"IOCTL Features(3400):0x{GetFeatureRequestControlCode:X8}"));
        sb.AppendLine($"Wybrany czytnik:     {selectedReader ?? "(brak)"}");
        sb.AppendLine();
    }

    public static void ProbePcsc(StringBuilder sb, string? selectedReader = null)
    {
        sb.AppendLine("------------------------------------------------------------------------");
        sb.AppendLine("1. USŁUGA PC/SC I PODŁĄCZONE CZYTNIKI");
        sb.AppendLine("------------------------------------------------------------------------");

        ISCardContext context;
        try
        {
            // A system-scope context is needed for GetReaders and ConnectReader below. Any
            // failure, including a stopped smart-card service, is reported and ends only this
            // section.
            context = ContextFactory.Instance.Establish(SCardScope.System);
        }
        catch (Exception ex)
        {
            sb.AppendLine($"[BŁĄD] Nie udało się połączyć z usługą PC/SC: {ex.GetType().Name}: {ex.Message}");
            // For PC/SC errors the SCardError name and its raw hex value are both printed to help
            // match it against platform error codes.
            if (ex is PCSCException pcscEx)
            {
                sb.AppendLine($"       SCardError: {pcscEx.SCardError} (0x{(int)pcscEx.SCardError:X8})");
            }

            sb.AppendLine("       Sprawdź, czy działa usługa Smart Card (SCardSvr na Windows / pcscd na Linuksie).");
            sb.AppendLine();
            return;
        }

        // Disposing the context here releases it after every reader has been probed, because
        // ProbeSingleReader borrows it for all readers.
        using (context)
        {
            string[] readers;
            try
            {
                // A null reader list is treated as empty, so the count line and the "no readers"
                // branch handle it the same way.
                readers = context.GetReaders() ?? Array.Empty<string>();
            }
            catch (Exception ex)
            {
                sb.AppendLine($"[BŁĄD] GetReaders() nie powiodło się: {ex.GetType().Name}: {ex.Message}");
                sb.AppendLine();
                return;
            }

            sb.AppendLine($"Wykryte czytniki ({readers.Length}):");
            if (readers.Length == 0)
            {
                sb.AppendLine("  (brak podłączonych czytników PC/SC)");
                sb.AppendLine();
                return;
            }

            // The default reader is computed once from the full list, so the DOMYŚLNY mark is
            // shown on at most the reader whose name matches it exactly.
            var auto = PcscReader.FindDefaultReaderName(readers);
            for (var i = 0; i < readers.Length; i++)
            {
                var name = readers[i];
                var marks = new List<string>();
                // A reader can get several marks at once. For example, a selected reader that is
                // also the default shows "[WYBRANY, DOMYŚLNY]".
                if (PcscReader.IsIgnoredReader(name))
                {
                    marks.Add("POMINIĘTY-KLUCZ-SPRZĘTOWY");
                }

                if (string.Equals(name, selectedReader, StringComparison.Ordinal))
                {
                    marks.Add("WYBRANY");
                }

                if (string.Equals(name, auto, StringComparison.Ordinal))
                {
                    marks.Add("DOMYŚLNY");
                }

                if (AcsReaderSignal.Supports(name))
                {
                    marks.Add("BUZZER-SIGNAL");
                }

                var markText = marks.Count > 0 ? "  [" + string.Join(", ", marks) + "]" : "";
                sb.AppendLine($"  [{i + 1}] {name}{markText}");
            }

            sb.AppendLine();

            // Detailed probing happens in a second pass after the summary list, using the same
            // 1-based numbers so each block matches its list entry.
            for (var i = 0; i < readers.Length; i++)
            {
                ProbeSingleReader(sb, context, i + 1, readers[i]);
            }
        }
    }

    private static void ProbeSingleReader(StringBuilder sb, ISCardContext ctx, int index, string readerName)
    {
        sb.AppendLine($"=== Czytnik #{index}: {readerName} ===");

        var tagPresent = false;
        try
        {
            // The reader state is disposed right after its fields are read; this also catches
            // readers whose status cannot be queried, which leaves tagPresent false.
            using var state = ctx.GetReaderStatus(readerName);
            var eventState = state.EventState;
            var atr = state.Atr ?? Array.Empty<byte>();
            // A tag counts as present only when the Present flag is set and Mute is not, because a
            // muted card cannot answer a shared connection.
            tagPresent = eventState.HasFlag(SCRState.Present) && !eventState.HasFlag(SCRState.Mute);

            sb.AppendLine($"  Stan (GetReaderStatus): {eventState} (zmiany: {state.CardChangeEventCnt})");
            sb.AppendLine($"  ATR ({atr.Length} B):            {(atr.Length > 0 ? Convert.ToHexString(atr) : "(brak karty/taga)")}");
            if (atr.Length > 0)
            {
                sb.AppendLine($"  Analiza ATR:            {DescribeAtr(atr)}");
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  GetReaderStatus:        BŁĄD ({FormatException(ex)})");
        }

        // Readers whose name contains YubiKey, case-insensitively, still get attribute and escape
        // probes but never the tag command probe.
        var yubiKeyHardwareInterface = readerName.Contains("YubiKey", StringComparison.OrdinalIgnoreCase);

        ICardReader? connected = null;
        var usingShared = false;

        // A shared connection is tried only with a tag present. If it fails, connected stays null
        // and the direct fallback below runs.
        if (tagPresent)
        {
            try
            {
                connected = ctx.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any);
                usingShared = true;
                sb.AppendLine($"  Połączenie:             Shared (protokół: {connected.Protocol})");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  Połączenie Shared:      BŁĄD ({FormatException(ex)})");
            }
        }

        // Direct mode with no protocol lets Control and GetAttrib talk to the reader without a
        // card. If even this fails, the reader block ends here.
        if (connected == null)
        {
            try
            {
                connected = ctx.ConnectReader(readerName, SCardShareMode.Direct, SCardProtocol.Unset);
                sb.AppendLine($"  Połączenie:             Direct (bez karty/taga)");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  Połączenie Direct:      BŁĄD ({FormatException(ex)})");
                sb.AppendLine();
                return;
            }
        }

        // The finally below disconnects with Leave so a present tag is not reset or ejected.
        // Disconnect errors are swallowed so the using block can still dispose the connection.
        using (connected)
        {
            try
            {
                sb.AppendLine("  --- Atrybuty czytnika (SCardGetAttrib) ---");
                foreach (var (label, attr) in ProbeAttributes)
                {
                    try
                    {
                        var value = connected.GetAttrib(attr);
                        // Empty or null attribute values are skipped silently, like unsupported
                        // attributes.
                        if (value is { Length: > 0 })
                        {
                            sb.AppendLine($"    {label,-22}: {FormatBytesAndAscii(value)}");
                        }
                    }
                    catch (PCSCException)
                    {
                        // Attribute not supported by this reader — skip silently.
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"    {label,-22}: BŁĄD ({FormatException(ex)})");
                    }
                }

                sb.AppendLine("  --- Funkcje PC/SC Part 10 (CM_IOCTL_GET_FEATURE_REQUEST) ---");
                ProbePart10Features(sb, connected);

                sb.AppendLine("  --- Sonda komend Escape (SCardControl IOCTL 3500) ---");
                ProbeEscapeCommands(sb, connected);

                // The tag probe runs only on a shared connection. The Direct fallback has no
                // active card protocol for Transmit, so the probe is skipped and the reason is
                // printed instead.
                if (yubiKeyHardwareInterface)
                {
                    sb.AppendLine("  --- Sonda taga: pominięto (klucz sprzętowy YubiKey, nie czytnik tagów NFC) ---");
                }
                else if (usingShared)
                {
                    sb.AppendLine("  --- Sonda przyłożonego taga (tylko odczyt, bez zapisu) ---");
                    ProbeTagOnReader(sb, connected);
                }
                else
                {
                    sb.AppendLine("  --- Sonda taga: pominięto (brak przyłożonego taga na tym interfejsie) ---");
                }
            }
            finally
            {
                try
                {
                    connected.Disconnect(SCardReaderDisposition.Leave);
                }
                catch
                {
                    // best effort
                }
            }
        }

        sb.AppendLine();
    }

    private static void ProbePart10Features(StringBuilder sb, ICardReader card)
    {
        try
        {
            var buffer = new byte[256];
            // The returned length bounds the response. A length of zero means the reader answered
            // but reported no features.
            var length = card.Control(GetFeatureRequestControlCode, Array.Empty<byte>(), buffer);
            var response = buffer.AsSpan(0, length);
            if (response.IsEmpty)
            {
                sb.AppendLine("    (pusta odpowiedź)");
                return;
            }

            var features = new List<string>();
            // Entries are 6-byte records: a tag byte, a length byte that must be 4, and a 4-byte
            // big-endian value. For example, 07 04 01 02 03 04 yields "0x07=0x01020304". Parsing
            // stops at the first record whose length byte is not 4 or when fewer than 6 bytes
            // remain.
            for (var offset = 0; offset + 6 <= response.Length && response[offset + 1] == 4; offset += 6)
            {
                var tag = response[offset];
                var value = (uint)((response[offset + 2] << 24) | (response[offset + 3] << 16) |
                                   (response[offset + 4] << 8) | response[offset + 5]);
                features.Add($"0x{tag:X2}=0x{value:X8}");
            }

            // The raw hex is always printed, so bytes the parser stopped at are still visible to
            // support.
            sb.AppendLine($"    RAW ({length} B): {Convert.ToHexString(response)}" +
                          (features.Count > 0 ? "  [" + string.Join(", ", features) + "]" : ""));
        }
        catch (Exception ex)
        {
            sb.AppendLine($"    Brak / błąd: {FormatException(ex)}");
        }
    }

    private static void ProbeEscapeCommands(StringBuilder sb, ICardReader card)
    {
        // A command counts as accepted when Control returns without throwing, whatever bytes it
        // returns. The hint below is printed only when every escape probe threw.
        var anyAccepted = false;
        foreach (var (label, apdu) in EscapeProbes)
        {
            try
            {
                // A fresh buffer per command keeps a short reply from showing leftover bytes of an
                // earlier one, since only the returned length is sliced.
                var buffer = new byte[256];
                var length = card.Control(AcsReaderSignal.EscapeControlCode, apdu, buffer);
                var payload = buffer.AsSpan(0, length);
                anyAccepted = true;
                var ascii = DecodeAcsEscapeAscii(payload);
                sb.AppendLine($"    {label,-46} -> {Convert.ToHexString(payload)}{ascii}");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"    {label,-46} -> BŁĄD: {FormatException(ex)}");
            }
        }

        if (!anyAccepted)
        {
            sb.AppendLine("    [WSKAZÓWKA] Wszystkie komendy Escape zostały odrzucone. Dla sterownika Microsoft USB CCID");
            sb.AppendLine("                wymagane jest EscapeCommandEnable=1 w rejestrze urządzenia (lub sterownik producenta);");
            sb.AppendLine("                na Linuksie z libccid: ifdDriverOptions=0x0001 w Info.plist.");
        }
    }

    private static void ProbeTagOnReader(StringBuilder sb, ICardReader card)
    {
        // Every standard probe is sent, even after errors, because TransmitProbe reports and
        // absorbs its own exceptions.
        foreach (var (label, apdu) in StandardTagProbes)
        {
            TransmitProbe(sb, card, label, apdu);
        }

        sb.AppendLine("  --- Sonda komend natywnych: Transparent Exchange (FF C2) ---");
        // A failed StartSession returns an empty array from TransmitProbe, which IsSw9000 rejects,
        // so that case takes the PN532 branch.
        var startRx = TransmitProbe(sb, card, "ACS StartSession", AcsTransparent.StartSession);
        if (IsSw9000(startRx))
        {
            // The try/finally makes sure EndSession is sent whenever StartSession succeeded, even
            // if building or describing a later command throws.
            try
            {
                TransmitProbe(sb, card, "ACS SetProtocol ISO14443-A L3", AcsTransparent.SetProtocolIso14443ALayer3);
                var getVersionRx = TransmitProbe(sb, card, "ACS Transceive GET_VERSION (0x60)", AcsTransparent.BuildTransceive(new byte[] { 0x60 }));
                TryDescribeTransparentPayload(sb, "GET_VERSION", getVersionRx);
                var readRx = TransmitProbe(sb, card, "ACS Transceive READ 0x00 (0x30 00)", AcsTransparent.BuildTransceive(new byte[] { 0x30, 0x00 }));
                TryDescribeTransparentPayload(sb, "READ 0x00", readRx);
                var readSigRx = TransmitProbe(sb, card, "ACS Transceive READ_SIG (0x3C 00)", AcsTransparent.BuildTransceive(new byte[] { 0x3C, 0x00 }));
                TryDescribeTransparentPayload(sb, "READ_SIG", readSigRx);
            }
            finally
            {
                TransmitProbe(sb, card, "ACS EndSession", AcsTransparent.EndSession);
            }
        }
        else
        {
            sb.AppendLine("  --- Sonda komend natywnych: PN532 Direct Transmit (FF 00 00 00) ---");
            // Get PN532 firmware version
            TransmitProbe(sb, card, "PN532 GetFirmwareVersion (D4 02)", new byte[] { 0xFF, 0x00, 0x00, 0x00, 0x02, 0xD4, 0x02 });
            // InCommunicateThru GET_VERSION (0x60)
            TransmitProbe(sb, card, "PN532 InCommunicateThru GET_VERSION (D4 42 60)", new byte[] { 0xFF, 0x00, 0x00, 0x00, 0x03, 0xD4, 0x42, 0x60 });
            // InCommunicateThru READ 0x00 (0x30 00)
            TransmitProbe(sb, card, "PN532 InCommunicateThru READ 0x00 (D4 42 30 00)", new byte[] { 0xFF, 0x00, 0x00, 0x00, 0x04, 0xD4, 0x42, 0x30, 0x00 });
        }
    }

    private static byte[] TransmitProbe(StringBuilder sb, ICardReader card, string label, byte[] apdu)
    {
        try
        {
            // The returned rx is a copy of the first length bytes, because a range on an array
            // allocates a new array. The buffer can therefore be local.
            var buffer = new byte[512];
            var length = card.Transmit(apdu, buffer);
            var rx = buffer[..length];
            // A reply too short to hold a status word prints as SW=?, since the extractor's null
            // result is replaced with a question mark.
            var sw = ApduSanitizer.ExtractStatusWord(rx);
            var printable = TryFormatPrintablePayload(rx);
            sb.AppendLine($"    {label,-46} -> {Convert.ToHexString(rx)} [SW={sw ?? "?"}]{printable}");
            return rx;
        }
        catch (Exception ex)
        {
            sb.AppendLine($"    {label,-46} -> BŁĄD: {FormatException(ex)}");
            // An empty array signals failure to callers. IsSw9000 and
            // TryDescribeTransparentPayload both treat it as having no usable data.
            return Array.Empty<byte>();
        }
    }

    private static void TryDescribeTransparentPayload(StringBuilder sb, string cmdName, byte[] rx)
    {
        // Replies shorter than 2 bytes, including the empty array from a failed transmit, are
        // skipped without a line.
        if (rx.Length < 2)
        {
            return;
        }

        try
        {
            // A reply that ParseResponse rejects is reported with only the exception message, not
            // the exception type.
            var payload = AcsTransparent.ParseResponse(rx);
            sb.AppendLine($"      -> dane taga ({cmdName}, {payload.Length} B): {Convert.ToHexString(payload)}");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"      -> brak danych taga ({cmdName}): {ex.Message}");
        }
    }

    private static bool IsSw9000(byte[] rx)
        => rx.Length >= 2 && rx[^2] == 0x90 && rx[^1] == 0x00;

    public static string DescribeAtr(ReadOnlySpan<byte> atr)
    {
        if (atr.IsEmpty)
        {
            return "(pusty)";
        }

        var pcscPart3 = new byte[] { 0xA0, 0x00, 0x00, 0x03, 0x06 };
        // The fixed byte sequence is located anywhere in the ATR, not at a fixed offset. Three
        // more bytes must follow it: one standard byte and a two-byte big-endian card name.
        var idx = atr.IndexOf(pcscPart3);
        if (idx >= 0 && idx + 8 <= atr.Length)
        {
            var standard = atr[idx + 5];
            // For example, bytes 03 00 03 after the sequence give standard 0x03 and card name
            // 0x0003, described as "PC/SC Part 3 (ISO 14443A, Part 3, MIFARE Ultralight / Type 2
            // (NTAG21x))".
            var cardName = (ushort)((atr[idx + 6] << 8) | atr[idx + 7]);
            var std = standard switch
            {
                0x03 => "ISO 14443A, Part 3",
                0x0B => "ISO 15693",
                0x11 => "FELICA",
                _ => $"Standard 0x{standard:X2}",
            };
            var card = cardName switch
            {
                0x0001 => "MIFARE Classic 1K",
                0x0002 => "MIFARE Classic 4K",
                0x0003 => "MIFARE Ultralight / Type 2 (NTAG21x)",
                0x0026 => "MIFARE Classic Mini",
                0x003A => "MIFARE Ultralight C",
                0x003B => "MIFARE Plus",
                0xF004 => "Topaz / Jewel",
                _ => $"CardName 0x{cardName:X4}",
            };
            return $"PC/SC Part 3 ({std}, {card})";
        }

        // Any ATR without that sequence, or with it too close to the end, gets this generic
        // description.
        return "Niestandardowy / ISO 14443-4 ATR";
    }

    private static string DecodeAcsEscapeAscii(ReadOnlySpan<byte> resp)
    {
        // A framed reply starts with E1 and has a nonzero length byte at index 4 that fits within
        // the reply; only those bytes from index 5 are rendered. For example, E1 00 00 00 03 41 42
        // 43 gives ("ABC"). A framed reply with non-printable data gives an empty string, with no
        // fallback to the whole reply.
        if (resp.Length >= 6 && resp[0] == 0xE1 && resp[4] > 0 && 5 + resp[4] <= resp.Length)
        {
            var data = resp.Slice(5, resp[4]);
            if (IsPrintableAscii(data))
            {
                return $" (\"{ToPrintableAscii(data)}\")";
            }
        }
        else if (IsPrintableAscii(resp))
        {
            return $" (\"{ToPrintableAscii(resp)}\")";
        }

        return "";
    }

    private static string TryFormatPrintablePayload(ReadOnlySpan<byte> rx)
    {
        // The last two bytes are treated as the status word, so replies of 2 bytes or fewer carry
        // no payload to render.
        if (rx.Length <= 2)
        {
            return "";
        }

        var payload = rx[..^2];
        // At least 3 payload bytes are required, so short binary payloads that happen to be
        // printable are not shown as text.
        if (payload.Length < 3 || !IsPrintableAscii(payload))
        {
            return "";
        }

        return $" (\"{ToPrintableAscii(payload)}\")";
    }

    private static string FormatBytesAndAscii(ReadOnlySpan<byte> bytes)
    {
        // Trailing zeros are trimmed only for the ASCII test; the hex still shows every byte the
        // reader returned.
        var trimmed = bytes;
        while (trimmed.Length > 0 && trimmed[^1] == 0)
        {
            trimmed = trimmed[..^1];
        }

        var hex = Convert.ToHexString(bytes);
        if (trimmed.Length > 0 && IsPrintableAscii(trimmed))
        {
            return $"{hex} (\"{ToPrintableAscii(trimmed)}\")";
        }

        // Some ACS firmware returns manufacturer strings as UTF-16 with trailing zeros (e.g. "ACS" -> 41 00 43 00 53 00).
        if (TryDecodeUtf16Ascii(bytes, out var utf16Text))
        {
            return $"{hex} (\"{utf16Text}\")";
        }

        return hex;
    }

    private static bool TryDecodeUtf16Ascii(ReadOnlySpan<byte> bytes, out string text)
    {
        text = "";
        // Only even lengths of at least 4 bytes are tried, so a UTF-16 result always has at least
        // two characters before any terminator.
        if (bytes.Length < 4 || bytes.Length % 2 != 0)
        {
            return false;
        }

        var sb = new StringBuilder();
        for (var i = 0; i + 1 < bytes.Length; i += 2)
        {
            // Each pair is read little-endian, low byte first, and decoding stops at the first
            // zero character.
            var c = (char)(bytes[i] | (bytes[i + 1] << 8));
            if (c == 0)
            {
                break;
            }

            // Any character outside printable ASCII rejects the whole value, so mixed data falls
            // back to hex only.
            if (c < 0x20 || c > 0x7E)
            {
                return false;
            }

            sb.Append(c);
        }

        if (sb.Length < 2)
        {
            return false;
        }

        text = sb.ToString();
        return true;
    }

    private static bool IsPrintableAscii(ReadOnlySpan<byte> span)
    {
        if (span.IsEmpty)
        {
            return false;
        }

        // Returns true only when every byte is in 0x20 to 0x7E; an empty span is never printable.
        var printable = 0;
        foreach (var b in span)
        {
            if (b is >= 0x20 and <= 0x7E)
            {
                printable++;
            }
        }

        return printable == span.Length;
    }

    private static string ToPrintableAscii(ReadOnlySpan<byte> span)
    {
        var chars = new char[span.Length];
        for (var i = 0; i < span.Length; i++)
        {
            // Bytes outside the printable range become dots, keeping one output character per
            // input byte.
            chars[i] = span[i] is >= 0x20 and <= 0x7E ? (char)span[i] : '.';
        }

        return new string(chars);
    }

    private static string FormatException(Exception ex)
    {
        if (ex is PCSCException pcscEx)
        {
            // PC/SC failures show the error name and its hex code first; other exceptions show
            // their type name instead.
            return $"{pcscEx.SCardError} (0x{(int)pcscEx.SCardError:X8}): {pcscEx.Message}";
        }

        return $"{ex.GetType().Name}: {ex.Message}";
    }

    private static void WriteApduSection(StringBuilder sb, ApduLog apduLog)
    {
        sb.AppendLine("------------------------------------------------------------------------");
        // The count in the heading is taken from the same snapshot that is printed, so the two
        // always agree.
        var entries = apduLog.Snapshot();
        sb.AppendLine($"3. HISTORIA KOMUNIKACJI APDU / RAW / ESCAPE ({entries.Count} wpisów, hasła zamaskowane)");
        sb.AppendLine("------------------------------------------------------------------------");
        if (entries.Count == 0)
        {
            sb.AppendLine("  (brak zarejestrowanych komend w tej sesji)");
        }
        else
        {
            foreach (var entry in entries)
            {
                sb.AppendLine("  " + entry.FormatLine());
            }
        }

        sb.AppendLine();
    }

    private static void WriteAppLogSection(StringBuilder sb, AppLog appLog)
    {
        sb.AppendLine("------------------------------------------------------------------------");
        var lines = appLog.Snapshot();
        var mode = appLog.IsFileEnabled
            ? $"katalog: {appLog.Directory}"
            : "zapis do pliku wyłączony";
        // The heading shows the total line count, but only the last 200 lines are printed below.
        sb.AppendLine($"4. OSTATNIE WPISY LOGU APLIKACJI ({lines.Count} linii, {mode})");
        sb.AppendLine("------------------------------------------------------------------------");
        if (lines.Count == 0)
        {
            sb.AppendLine("  (brak wpisów)");
        }
        else
        {
            // TakeLast keeps the most recent entries, assuming the snapshot is in chronological
            // order.
            foreach (var line in lines.TakeLast(200))
            {
                sb.AppendLine("  " + line);
            }
        }

        sb.AppendLine();
    }
}
