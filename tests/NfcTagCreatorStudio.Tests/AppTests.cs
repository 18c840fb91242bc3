using System.Reflection;
using App.Avalonia;
using App.Avalonia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Nfc.Core.Help;
using Nfc.Core.Localization;
using Nfc.Core.Records;
using Nfc.Core.Theming;
using App.Avalonia.Themes;

[assembly: AvaloniaTestApplication(typeof(NfcTagCreatorStudio.Tests.AppTestsApp))]

namespace NfcTagCreatorStudio.Tests;

/// <summary>The app as the start builds it, headless; settings go to a fresh folder.</summary>
public static class AppTestsApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("ntcs").FullName);
        AppSettings.Update(s => s.RevocationListUrl = "http://127.0.0.1:9/"); // the online check stays on this machine
        return AppBuilder.Configure<App.Avalonia.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

public class AppTests
{
    [AvaloniaFact]
    public void App_starts_the_main_window_with_the_real_view_model()
    {
        Assert.IsType<App.Avalonia.App>(Application.Current);
        Assert.True(Application.Current!.TryGetResource("NtcsTextAlert", null, out _));   // theme applied on start
        var window = new MainWindow();
        window.Show();
        var vm = Assert.IsType<MainViewModel>(window.DataContext);
        Assert.Equal(3, window.GetLogicalDescendants().OfType<TabControl>().First().ItemCount);
        Assert.Equal(3, window.GetLogicalDescendants().OfType<Menu>().Single().ItemCount);

        vm.AddItemCommand.Execute(null);   // the record template shows the record's field rows
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBox>(), t => t.DataContext is FieldModel);
    }

    [AvaloniaFact]
    public void F1_opens_the_manual_at_the_tab_in_view()
    {
        var window = new MainWindow();
        window.Show();
        ((MainViewModel)window.DataContext!).SelectedTabIndex = 2;
        window.KeyPressQwerty(PhysicalKey.F1, RawInputModifiers.None);
        Assert.Equal("inspector", Assert.IsType<HelpTopic>(OpenHelp.GetLogicalDescendants().OfType<ListBox>().Single().SelectedItem).Id);
        HelpWindow.CloseIfOpen();
    }

    private static Window OpenHelp => (Window)typeof(HelpWindow).GetField("_open", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [AvaloniaFact]
    public void Help_search_narrows_the_topics_and_a_link_shows_its_target()
    {
        HelpWindow.ShowTopic("writing");
        var topics = OpenHelp.GetLogicalDescendants().OfType<ListBox>().Single();
        var search = OpenHelp.GetLogicalDescendants().OfType<TextBox>().Single();
        int all = topics.ItemCount;
        search.Text = "access counter";
        Assert.Equal("protection-counter", Assert.IsType<HelpTopic>(topics.SelectedItem).Id);
        Assert.InRange(topics.ItemCount, 1, all - 1);
        search.Text = "";
        Assert.Equal(all, topics.ItemCount);

        HelpWindow.ShowTopic("writing");
        var link = OpenHelp.GetVisualDescendants().OfType<Button>().First(b => (b.Content as TextBlock)?.Text == "workspace");
        link.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("workspace", Assert.IsType<HelpTopic>(topics.SelectedItem).Id);
        HelpWindow.CloseIfOpen();
    }

    [AvaloniaFact]
    public async Task Demo_greys_protection_and_window_keys_undo_and_work_is_autosaved()
    {
        var window = new MainWindow();
        window.Show();
        var vm = (MainViewModel)window.DataContext!;
        var labels = new[] { "ui_prot_write_pw", "ui_prot_read_pw", "ui_prot_lock", "ui_prot_counter", "ui_prot_counter_pw", "ui_prot_cfglock" }.Select(k => Translator.T(k));
        var boxes = window.GetVisualDescendants().OfType<CheckBox>().Where(c => labels.Contains(c.Content)).ToList();
        Assert.Equal(6, boxes.Count);
        Assert.DoesNotContain(boxes, c => c.IsEffectivelyEnabled);

        vm.NewWorkspace();
        foreach (var type in vm.RecordTypes.Take(2)) { vm.SelectedType = type; vm.AddItemCommand.Execute(null); }
        var order = vm.Workspace.Items.ToList();
        vm.MoveUpCommand.Execute(order[1]);
        window.GetVisualDescendants().OfType<Button>().First().Focus();   // no record field in focus
        window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal(order, vm.Workspace.Items);

        vm.MoveUpCommand.Execute(order[1]);
        var moved = vm.Workspace.Items.ToList();
        var password = window.GetVisualDescendants().OfType<TextBox>().First(t => t.Classes.Contains("password"));
        password.Focus();                                                   // keeps its own text undo
        window.KeyTextInput("56");
        window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal(moved, vm.Workspace.Items);
        Assert.NotEqual("56", password.Text);

        for (int i = 0; i < 50 && !(AppSettings.Load().AutosaveDirty && AppSettings.ReadAutosave() == vm.ExportJson()); i++)
            await Task.Delay(100);
        var next = new MainViewModel();
        Assert.True(next.IsDirty);
        Assert.Equal(moved.Select(i => i.TypeId), next.Workspace.Items.Select(i => i.TypeId));
    }

    [AvaloniaFact]
    public void Nord_colours_the_whole_window_and_Light_brings_white_back()
    {
        var window = new MainWindow();
        window.Show();
        ThemeManager.Apply(AppTheme.Nord, AppTheme.Dark);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(Color.Parse(ThemeCatalog.Palette(AppTheme.Nord).Surface.Background), ((ISolidColorBrush)window.Background!).Color);
        ThemeManager.Apply(AppTheme.Light, AppTheme.Dark);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(Colors.White, ((ISolidColorBrush)window.Background!).Color);
    }

    [AvaloniaTheory]
    [InlineData("settings"), InlineData("licence"), InlineData("about"), InlineData("access"), InlineData("unsaved"), InlineData("diagnostics")]
    public void Every_dialog_opens(string name)
    {
        Window dialog = name switch
        {
            "settings" => new SettingsDialog(),
            "licence" => new LicenseDialog(),
            "about" => new AboutDialog(),
            "access" => new AccessBitsDialog(1, [0xFF, 0x07, 0x80, 0x69]),
            "unsaved" => new UnsavedChangesDialog("work.json"),
            _ => new DiagnosticsWindow(),
        };
        dialog.Show();
        Assert.True(dialog.IsVisible);
        dialog.Close();
    }

    [AvaloniaFact]
    public void Diagnostics_says_when_the_log_or_the_report_cannot_be_saved()
    {
        var window = new DiagnosticsWindow();
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(window, DispatchProxy.Create<IStorageProvider, UnwritableFilePicker>());
        window.Show();
        foreach (var key in new[] { "diag_apdu_save", "diag_save_btn" })
            window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == Translator.T(key)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, window.GetLogicalDescendants().OfType<TextBlock>().Count(t => t.Text == Translator.T("file_export_failed", "disk full")));
    }

    /// <summary>A save picker that hands back a file which cannot be written, as on a full disk.</summary>
    public class UnwritableFilePicker : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(Create<IStorageFile, UnwritableFilePicker>()),
            "OpenWriteAsync" => Task.FromException<Stream>(new IOException("disk full")),
            "get_Name" => "full.log",
            _ => null,
        };
    }

    [AvaloniaFact]
    public async Task Closing_the_unsaved_changes_prompt_cancels()
    {
        var owner = new Window();
        owner.Show();
        var dialog = new UnsavedChangesDialog("work.json");
        var answer = dialog.ShowDialog<UnsavedChoice>(owner);
        dialog.Close();
        Assert.Equal(UnsavedChoice.Cancel, await answer);
    }
}
