using System;
using System.Collections.Generic;

namespace Nfc.Core.Diagnostics;

/// <summary>
/// Masks secrets in APDU/raw data before it is logged (password-auth PINs,
/// custom Mifare keys) and recognizes well-known commands for labeling.
/// </summary>
public static class ApduSanitizer
{
    /// <summary>Ultralight/NTAG pages that hold the 4-byte password.</summary>
    private static readonly HashSet<byte> KnownPasswordPages = new() { 0x12, 0x27, 0x2B, 0x85, 0xE5 };

    /// <summary>Factory-default Mifare key FF FF FF FF FF FF.</summary>
    private static readonly byte[] DefaultMifareKey =
        { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

    /// <summary>MAD key A (A0A1A2A3A4A5), publicly documented.</summary>
    private static readonly byte[] MadKeyA = { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 };

    /// <summary>NDEF key A (D3F7D3F7D3F7), publicly documented.</summary>
    private static readonly byte[] NdefKeyA = { 0xD3, 0xF7, 0xD3, 0xF7, 0xD3, 0xF7 };

    /// <summary>
    /// Returns true when the 4-byte password is the factory default FF FF FF FF.
    /// </summary>
    private static bool IsDefault4(ReadOnlySpan<byte> b)
    {
        return b.Length == 4 && b[0] == 0xFF && b[1] == 0xFF && b[2] == 0xFF && b[3] == 0xFF;
    }

    private static bool IsPublicMifareKey(ReadOnlySpan<byte> k)
    {
        return k.Length == 6 &&
               (k.SequenceEqual(DefaultMifareKey) ||
                k.SequenceEqual(MadKeyA) ||
                k.SequenceEqual(NdefKeyA));
    }

    /// <summary>A Mifare key as hex, masked unless it is a public key.</summary>
    private static string MaskKey(ReadOnlySpan<byte> k)
    {
        return IsPublicMifareKey(k) ? Convert.ToHexString(k) : "************";
    }

    /// <summary>
    /// Mifare sector-trailer blocks: every 4th block below 128 and
    /// every 16th block from 128 on.
    /// </summary>
    private static bool IsMifareTrailerBlock(byte block)
    {
        if (block >= 0x80)
        {
            return (block - 0x80) % 16 == 15;
        }

        return block % 4 == 3;
    }

    /// <summary>
    /// Masks Mifare Classic Load Key bytes, Ultralight/NTAG passwords
    /// and custom sector-trailer keys.
    /// </summary>
    /// <param name="tx">The APDU bytes to be sent.</param>
    /// <param name="isRaw">True when <paramref name="tx"/> is a raw tag command.</param>
    public static string MaskTx(ReadOnlySpan<byte> tx, bool isRaw = false)
    {
        if (tx.IsEmpty)
        {
            return "";
        }

        if (isRaw)
        {
            return MaskRaw(tx);
        }

        // Mifare Classic Load Key: FF 82 <struct> <slot> 06 <key...>
        if (tx.Length == 11 && tx[0] == 0xFF && tx[1] == 0x82 && tx[4] == 0x06 && !IsPublicMifareKey(tx.Slice(5, 6)))
        {
            return Convert.ToHexString(tx.Slice(0, 5)) + "************";
        }

        // Update Binary of a password page: FF D6 00 <page> 04 <password> (mask only non-default passwords).
        if (tx.Length == 9 && tx[0] == 0xFF && tx[1] == 0xD6 && tx[2] == 0x00 && tx[4] == 0x04 &&
            KnownPasswordPages.Contains(tx[3]) && !IsDefault4(tx.Slice(5, 4)))
        {
            return Convert.ToHexString(tx.Slice(0, 5)) + "********";
        }

        // Mifare Classic: Update Binary to a sector-trailer block (<block> 10 <key A> <access bits> <key B>).
        if (tx.Length == 21 && tx[0] == 0xFF && tx[1] == 0xD6 && tx[2] == 0x00 &&
            tx[4] == 0x10 && IsMifareTrailerBlock(tx[3]))
        {
            return Convert.ToHexString(tx.Slice(0, 5)) + MaskKey(tx.Slice(5, 6)) + Convert.ToHexString(tx.Slice(11, 4)) + MaskKey(tx.Slice(15, 6));
        }

        // PC/SC 2.0 Transmit (FF C2) carrying a Transceive (95 <len> ...):
        // mask the password inside the tag command.
        if (tx.Length >= 8 && tx[0] == 0xFF && tx[1] == 0xC2 && tx[2] == 0x00 && tx[3] == 0x01)
        {
            int innerStart = FindTransceiveTagCommandOffset(tx);
            if (innerStart > 0 && innerStart < tx.Length)
            {
                int innerEnd = innerStart + tx[innerStart - 1];
                string inner = MaskRaw(tx[innerStart..innerEnd]);
                if (inner.Contains('*'))
                {
                    return Convert.ToHexString(tx.Slice(0, innerStart)) + inner + Convert.ToHexString(tx[innerEnd..]);
                }
            }
        }

        return Convert.ToHexString(tx);
    }

    /// <summary>Masks Ultralight/NTAG passwords inside a raw tag command.</summary>
    private static string MaskRaw(ReadOnlySpan<byte> raw)
    {
        // PWD_AUTH (0x1B) with a non-default password.
        if (raw.Length == 5 && raw[0] == 0x1B && !IsDefault4(raw[1..5]))
        {
            return "1B********";
        }

        // WRITE (A2) to a password page with a non-default password.
        if (raw.Length == 6 && raw[0] == 0xA2 && KnownPasswordPages.Contains(raw[1]) &&
            !IsDefault4(raw[2..6]))
        {
            return $"A2{raw[1]:X2}********";
        }

        return Convert.ToHexString(raw);
    }

    /// <summary>
    /// Returns the offset of the tag command inside a Transceive object
    /// (95 &lt;len&gt; &lt;tagCmd&gt;) within a PC/SC 2.0 Transmit command.
    /// </summary>
    /// <returns>The offset, or -1 when a Transceive object was not found.</returns>
    private static int FindTransceiveTagCommandOffset(ReadOnlySpan<byte> apdu)
    {
        int p = 5;
        while (p + 2 <= apdu.Length)
        {
            byte tag = apdu[p];
            if (tag == 0x5F && p + 3 <= apdu.Length)
            {
                // Two-byte tag: 5F <tag> <len> <data>
                int dirLen = apdu[p + 2];
                p += 3 + dirLen;
                continue;
            }

            byte len = apdu[p + 1];
            if (tag == 0x95 && p + 2 + len <= apdu.Length)
            {
                // Transceive <len> <tagCmd>
                return p + 2;
            }

            p += 2 + len;
        }

        return -1;
    }

    /// <summary>
    /// Extracts the 2-byte status word from a response (null when none present).
    /// </summary>
    public static string? ExtractStatusWord(ReadOnlySpan<byte> rx)
    {
        if (rx.Length < 2)
        {
            return null;
        }

        return $"{rx[^2]:X2}{rx[^1]:X2}";
    }

    /// <summary>
    /// Returns a human-readable label for an APDU, recognizing PC/SC Part 3
    /// pseudo-APDUs and common ACS commands; falls back to the ISO 7816 class.
    /// </summary>
    public static string DescribeApdu(ReadOnlySpan<byte> apdu)
    {
        if (apdu.Length < 4)
        {
            return "APDU";
        }

        byte cla = apdu[0];
        byte ins = apdu[1];
        byte p1 = apdu[2];
        byte p2 = apdu[3];

        if (cla == 0xFF)
        {
            return ins switch
            {
                0xCA when p1 == 0x00 => "GET DATA (UID)",
                0xCA when p1 == 0x01 => "GET DATA (ATS)",
                0xB0 when apdu.Length >= 5 => $"READ BINARY page/block 0x{p2:X2} ({apdu[4]} B)",
                0xD6 when apdu.Length >= 5 => $"UPDATE BINARY page/block 0x{p2:X2} ({apdu[4]} B)",
                0x82 => "LOAD AUTHENTICATION KEY",
                0x86 when apdu.Length >= 10 => $"GENERAL AUTHENTICATE block 0x{apdu[7]:X2} key {(apdu[8] == 0x61 ? "B" : "A")}",
                0xC2 when p1 == 0x00 && p2 == 0x00 && apdu.Length >= 7 && apdu[5] == 0x81 => "ACS Transparent: StartSession",
                0xC2 when p1 == 0x00 && p2 == 0x00 && apdu.Length >= 7 && apdu[5] == 0x82 => "ACS Transparent: EndSession",
                0xC2 when p1 == 0x00 && p2 == 0x02 => "ACS Transparent: SetProtocol (ISO 14443-A L3)",
                0xC2 when p1 == 0x00 && p2 == 0x01 => DescribeAcsTransceive(apdu),
                0x00 when p1 == 0x48 => "Get Firmware Version (FF 00 48)",
                0x00 when p1 == 0x00 => "Direct Transmit (PN532)",
                _ => $"PC/SC Pseudo-APDU (FF {ins:X2})",
            };
        }

        return $"ISO 7816 APDU ({cla:X2} {ins:X2})";
    }

    /// <summary>Labels an FF C2 Transceive and drills into the inner tag command.</summary>
    private static string DescribeAcsTransceive(ReadOnlySpan<byte> apdu)
    {
        int innerStart = FindTransceiveTagCommandOffset(apdu);
        if (innerStart > 0 && innerStart < apdu.Length)
        {
            return "ACS Transceive: " + DescribeRaw(apdu[innerStart..]);
        }

        return "ACS Transparent: Transceive";
    }

    /// <summary>Labels a raw tag command.</summary>
    public static string DescribeRaw(ReadOnlySpan<byte> cmd)
    {
        if (cmd.IsEmpty)
        {
            return "RAW";
        }

        return cmd[0] switch
        {
            0x60 => "GET_VERSION (0x60)",
            0x30 when cmd.Length >= 2 => $"READ pages 0x{cmd[1]:X2}..0x{cmd[1] + 3:X2} (16 B)",
            0x3A when cmd.Length >= 3 => $"FAST_READ pages 0x{cmd[1]:X2}..0x{cmd[2]:X2}",
            0xA2 when cmd.Length >= 2 => $"WRITE page 0x{cmd[1]:X2} (4 B)",
            0x1B => "PWD_AUTH (0x1B)",
            0x39 => "READ_CNT (0x39)",
            0x3C => "READ_SIG (0x3C)",
            _ => $"RAW 0x{cmd[0]:X2}",
        };
    }

    /// <summary>
    /// Labels a vendor escape command sent through SCardControl
    /// (ACS E0 00 00 xx commands are recognized).
    /// </summary>
    public static string DescribeEscape(ReadOnlySpan<byte> cmd)
    {
        if (cmd.Length >= 4 && cmd[0] == 0xE0 && cmd[1] == 0x00 && cmd[2] == 0x00)
        {
            return cmd[3] switch
            {
                0x18 => "ACS Escape: Get Firmware Version (E0 00 00 18)",
                0x20 => "ACS Escape: PICC Operating Parameter (E0 00 00 20)",
                0x21 => "ACS Escape: Auto PICC Polling (E0 00 00 21)",
                0x28 => "ACS Escape: Buzzer Control (E0 00 00 28)",
                0x29 => "ACS Escape: LED Control (E0 00 00 29)",
                0x33 => "ACS Escape: Get Serial Number (E0 00 00 33)",
                0x48 => "ACS Escape: Reader Info (E0 00 00 48)",
                _ => $"ACS Escape (E0 00 00 {cmd[3]:X2})",
            };
        }

        return "SCardControl Escape";
    }
}
