/*
 * Dialog over the voice picker view model: reloads it when shown, stops it when closed, and
 * exposes its chosen voice afterward.
 */
using System.Windows;
using System.Windows.Input;
using AutoVoiceover.App.Services;
using AutoVoiceover.App.ViewModels;
using AutoVoiceover.Core.Narration.Tts;

namespace AutoVoiceover.App.Views;

public partial class VoicePickerWindow : Window
{
    private readonly VoicePickerViewModel vm;

    public VoicePickerWindow(VoicePickerViewModel vm)
    {
        InitializeComponent();
        ThemeService.Attach(this);
        DataContext = this.vm = vm;
        // Setting DialogResult ends a ShowDialog call with true.
        vm.Close = () => { DialogResult = true; };
        Loaded += async (_, _) => await vm.ReloadAsync();
        Closed += (_, _) => vm.Stop();
    }

    public TtsVoice? Chosen => vm.Chosen;

    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks do nothing when no voice is selected.
        if (vm.Selected != null) vm.ChooseCommand.Execute(vm.Selected);
    }
}
