using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nfc.Core.Protocols.Iso14443_3A;
using Nfc.Licensing;

namespace App.Avalonia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(StartCommand))] [NotifyCanExecuteChangedFor(nameof(ReadTagCommand))] [NotifyCanExecuteChangedFor(nameof(StopCommand))] [NotifyCanExecuteChangedFor(nameof(ClearTagsCommand))] [NotifyCanExecuteChangedFor(nameof(RemovePasswordCommand))] [NotifyCanExecuteChangedFor(nameof(DisableCounterCommand))] [NotifyCanExecuteChangedFor(nameof(ProtectTagsCommand))] [NotifyCanExecuteChangedFor(nameof(ReadMemoryCommand))] [NotifyCanExecuteChangedFor(nameof(CloneDumpCommand))] [NotifyCanExecuteChangedFor(nameof(UndoCommand))] [NotifyCanExecuteChangedFor(nameof(RedoCommand))] private bool _isBusy;

    [ObservableProperty] private bool _enableCounter;
    [ObservableProperty] private bool _protectCounterWithPassword;
    [ObservableProperty] private bool _lockConfiguration;

    partial void OnEnableCounterChanged(bool value) => RestoreTagsCommand.NotifyCanExecuteChanged();
    partial void OnProtectCounterWithPasswordChanged(bool value) => RestoreTagsCommand.NotifyCanExecuteChanged();
    partial void OnLockConfigurationChanged(bool value) => RestoreTagsCommand.NotifyCanExecuteChanged();

    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private bool _revealPassword;
    [ObservableProperty] private string _readPassword = string.Empty;
    [ObservableProperty] private bool _revealReadPassword;
    [ObservableProperty] private decimal _authPage;
    [ObservableProperty] private decimal _authLimit;
    [ObservableProperty] private string _pack = string.Empty;

    partial void OnAuthPageChanged(decimal value) => RestoreTagsCommand.NotifyCanExecuteChanged();
    partial void OnAuthLimitChanged(decimal value) => RestoreTagsCommand.NotifyCanExecuteChanged();
    partial void OnPackChanged(string? value) => RestoreTagsCommand.NotifyCanExecuteChanged();

    [ObservableProperty] private string _stateText = "Ready. Connect an NTAG reader.";
    [ObservableProperty] private string _counterText = "Counter: readable from an NTAG21x (the value field).";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SucceededText))] private int _succeeded;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FailedText))] private int _failed;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SkippedText))] private int _skipped;
    [ObservableProperty] private double _targetPercent;

    [ObservableProperty] private int _selectedTabIndex;
    partial void OnSelectedTabIndexChanged(int value) => OnPropertyChanged(nameof(ShowBaseConfiguration));

    /// <summary>True briefly after those last tags were a success; the status panel shows them
    /// with green background.</summary>
    [ObservableProperty] private bool _flashSucceeded;
    /// <summary>Same, for the skipped row (orange).</summary>
    [ObservableProperty] private bool _flashSkipped;
    /// <summary>Same, for the failed row (red).</summary>
    [ObservableProperty] private bool _flashFailed;

    /// <summary>True for the Configuration tab; false for the Erase tab (which writes its
    /// selected format preset itself, so the Base Configuration panel is hidden there).</summary>
    public bool ShowBaseConfiguration => SelectedTabIndex != 1;

    [ObservableProperty] private string _readInfo = "Place the tag on the reader and click Read to view the content.";
    [ObservableProperty] private string _readContent = string.Empty;

    [ObservableProperty] private string _readTabPassword = string.Empty;
    [ObservableProperty] private bool _revealReadTabPassword;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(AddReadToWorkspaceCommand))] [NotifyCanExecuteChangedFor(nameof(AddReadAsRawToWorkspaceCommand))] private bool _hasReadItems;

    // Current file & undo/redo state
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(WindowTitle))] [NotifyPropertyChangedFor(nameof(CurrentFileName))] private string? _currentFile;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(WindowTitle))] private bool _isDirty;

    [ObservableProperty] private string _inspectorInfo = "Read tags from the reader, then select one to view its details";
    [ObservableProperty] private double _memoryProgress;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CloneDumpCommand))] private bool _hasImage;

    /// <summary>Keep reading tags whenever one is placed on the reader (toolbar radio-button).</summary>
    [ObservableProperty] private bool _continuousRead;

    /// <summary>Last embedded demo file was too big to preview (toolbar "Load demo").</summary>
    [ObservableProperty] private bool _demoTooBig;
}
