/*
 * Declares, inside the partial main view model, a private enumeration of six batch operation kinds
 * that only members of that class can reference.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nfc.Batch;
using Nfc.Core.Diagnostics;
using Nfc.Core.Localization;
using Nfc.Core.Ndef;
using Nfc.Core.Reader;
using Nfc.Core.Records;
using Nfc.Core.Signals;
using Nfc.Core.Tags;
using Nfc.Reader.Pcsc;
using Nfc.Tags;
using Nfc.Licensing;

namespace App.Avalonia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Program is listed first, so it has the value zero and is what an unassigned field of this
    /// type holds.
    /// </summary>
    private enum BatchOperation { Program, Wipe, RemovePassword, Protect, Clone, DisableCounter }
}
