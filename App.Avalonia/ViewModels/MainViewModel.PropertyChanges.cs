/*
 * Handles changes to the main view model's observable properties. Language, reader and
 * key-dictionary choices are written to AppSettings. The tag protection options are kept
 * consistent with one another. Authentication fields mark the form dirty. Every protection handler
 * except the configuration lock returns early while the shared _updatingProtection flag is set, so
 * the sibling options it changes don't re-enter their own handlers. In demo mode, turning any
 * protection option on clears the selection instead of applying it.
 */
using Avalonia.Input.Platform;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nfc.Core.Localization;
using Nfc.Core.Ndef;
using Nfc.Core.Records;
using Nfc.Core.Signals;
using Nfc.Licensing;
using Nfc.Reader.Pcsc;
using Nfc.Tags;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;

namespace App.Avalonia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Known tag types with their capacities, listed in ascending order of capacity.
    /// </summary>
    private static readonly (string Name, int Capacity)[] KnownTags =
    [
        ("UL EV1/NTAG210", 48),
        ("NTAG212", 128),
        ("NTAG213", 144),
        ("NTAG215", 496),
        ("MIFARE 1K", 720),
        ("NTAG216", 872),
        ("MIFARE 4K", 3360)
    ];
    /// <summary>
    /// The largest capacity in the table, 3360 from the MIFARE 4K entry.
    /// </summary>
    private static readonly int DefaultCapacity = KnownTags.Max(k => k.Capacity);
    private static readonly TimeSpan FlashDuration = TimeSpan.FromSeconds(1);

    partial void OnSelectedLanguageChanged(LanguageInfo value)
    {
        Translator.Instance.Language = value.Code;
        AppSettings.Update(s => s.Language = value.Code);
    }

    partial void OnSelectedReaderChanged(string value)
    {
        UpdateReaderStatus();
        // Selections made while _refreshingReaders is set, and null selections, are not saved, so
        // repopulating the reader list doesn't overwrite the stored last reader.
        if (!_refreshingReaders && value != null)
        {
            AppSettings.Update(s => s.LastReader = value);
        }
    }

    partial void OnProtectWritePasswordChanged(bool value)
    {
        if (_updatingProtection)
        {
            return;
        }

        if (IsDemo && value)
        {
            ClearProtectionSelection();
            return;
        }

        _updatingProtection = true;
        try
        {
            // The write password and the permanent lock exclude each other. Turning the write
            // password off with no permanent lock also clears the read password, because the read
            // handler only allows a read password alongside one of those two.
            if (value)
            {
                ProtectPermanentLock = false;
            }
            else if (!ProtectPermanentLock)
            {
                ProtectReadPassword = false;
            }
        }
        finally
        {
            _updatingProtection = false;
            // Runs in finally, so the flag is reset and listeners are notified even if a setter
            // throws.
            NotifyProtectionChanged();
        }
    }

    partial void OnProtectReadPasswordChanged(bool value)
    {
        if (_updatingProtection)
        {
            return;
        }

        if (IsDemo && value)
        {
            ClearProtectionSelection();
            return;
        }

        // Applies only when the option is being turned on. RejectAdvancedOption receives the
        // action that turns it back off, and a true result means the option was refused, so the
        // handler stops there.
        if (value && RejectAdvancedOption(() => ProtectReadPassword = false))
        {
            return;
        }

        _updatingProtection = true;
        try
        {
            // A read password needs either a write password or a permanent lock. If neither is
            // set, the write password is switched on, for example read true, write false, lock
            // false becomes write true.
            if (value && !ProtectWritePassword && !ProtectPermanentLock)
            {
                ProtectWritePassword = true;
            }
        }
        finally
        {
            _updatingProtection = false;
            NotifyProtectionChanged();
        }
    }

    partial void OnProtectPermanentLockChanged(bool value)
    {
        if (_updatingProtection)
        {
            return;
        }

        if (IsDemo && value)
        {
            ClearProtectionSelection();
            return;
        }

        _updatingProtection = true;
        try
        {
            // Turning the lock on drops the write password. Turning it off while a read password
            // is still set turns the write password back on, so the read password stays backed by
            // one of the two.
            if (value)
            {
                ProtectWritePassword = false;
            }
            else if (ProtectReadPassword)
            {
                ProtectWritePassword = true;
            }
        }
        finally
        {
            _updatingProtection = false;
            NotifyProtectionChanged();
        }
    }

    partial void OnEnableCounterChanged(bool value)
    {
        if (_updatingProtection)
        {
            return;
        }

        if (IsDemo && value)
        {
            ClearProtectionSelection();
            return;
        }

        if (value && RejectAdvancedOption(() => EnableCounter = false))
        {
            return;
        }

        _updatingProtection = true;
        try
        {
            // Disabling the counter also clears password protection of the counter. The
            // counter-password handler does the reverse by enabling the counter.
            if (!value)
            {
                ProtectCounterWithPassword = false;
            }
        }
        finally
        {
            _updatingProtection = false;
            NotifyProtectionChanged();
        }
    }

    partial void OnProtectCounterWithPasswordChanged(bool value)
    {
        if (_updatingProtection)
        {
            return;
        }

        if (IsDemo && value)
        {
            ClearProtectionSelection();
            return;
        }

        if (value && RejectAdvancedOption(() => ProtectCounterWithPassword = false))
        {
            return;
        }

        _updatingProtection = true;
        try
        {
            if (value)
            {
                EnableCounter = true;
            }
        }
        finally
        {
            _updatingProtection = false;
            NotifyProtectionChanged();
        }
    }

    partial void OnLockConfigurationChanged(bool value)
    {
        if (_updatingProtection)
        {
            return;
        }

        if (IsDemo && value)
        {
            ClearProtectionSelection();
            return;
        }

        if (value && RejectAdvancedOption(() => LockConfiguration = false))
        {
            return;
        }

        // No other option depends on this one, so it only needs the demo and advanced-option
        // checks before notifying.
        NotifyProtectionChanged();
    }

    partial void OnAuthPageChanged(decimal value) => UpdateDirty();
    partial void OnAuthLimitChanged(decimal value)
    {
        OnPropertyChanged(nameof(ShowAuthLimitWarning));
        UpdateDirty();
    }
    partial void OnPackChanged(string value) => UpdateDirty();

    partial void OnSelectedTabIndexChanged(int value)
    {
        // Switching tabs while an operation runs cancels it.
        if (IsBusy)
        {
            CancelRunning();
        }
    }

    partial void OnUseKeyDictionaryChanged(bool value)
    {
        // Changes made while key settings are being loaded are not written back to AppSettings.
        if (_loadingKeySettings)
        {
            return;
        }

        AppSettings.Update(s => s.MifareKeyDictionaryEnabled = value);
    }

    /// <summary>
    /// Bundles what a tag read produces: display strings, record items and NDEF records, UID, type,
    /// summary, status text and the signal to show.
    /// </summary>
    private sealed record ReadResult(
        string Info,
        string Content,
        List<RecordItem> Items,
        List<NdefRecord> Records,
        string Uid,
        string Type,
        string Summary,
        string StatusText,
        SignalKind Signal);
}
