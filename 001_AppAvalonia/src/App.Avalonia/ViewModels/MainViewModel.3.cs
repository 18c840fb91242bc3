using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using App.Avalonia.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nfc.Batch;
using Nfc.Core.Diagnostics;
using Nfc.Core.Inspection;
using Nfc.Core.Localization;
using Nfc.Core.Ndef;
using Nfc.Core.Ndef.Rtd;
using Nfc.Core.Reader;
using Nfc.Core.Records;
using Nfc.Core.Signals;
using Nfc.Core.Tags;
using Nfc.Core.Update;
using Nfc.Reader.Pcsc;
using Nfc.Tags;
using Nfc.Licensing;

namespace App.Avalonia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private enum BatchOperation { Program, Wipe, RemovePassword, Protect, Clone, DisableCounter }

    /// <summary>Result of one reading pass: both the human-readable text and the flat lists.</summary>
    private sealed partial record ReadResult(
        string Info, string Content, List<RecordItem> Items, List<NdefRecord> Records,
        string Uid, string Type, string Summary, string StatusText, SignalKind Signal);
}
