/*
 * Code-behind that passes dropped files, row edits made on focus loss, and voice picking to the
 * NarrationViewModel in DataContext. It does nothing when DataContext holds another type.
 */
using System.Windows;
using AutoVoiceover.App.ViewModels;

namespace AutoVoiceover.App.Views;

public partial class NarrationPage : System.Windows.Controls.UserControl
{
    public NarrationPage() => InitializeComponent();

    NarrationViewModel? Vm => DataContext as NarrationViewModel;

    // ---- 拖入视频 ----

    void OnDragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only for file drops while the view model is idle; anything else, or no
        // view model, shows None.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && Vm is { IsIdle: true }
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    async void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (Vm == null) return;
        // Only a non-empty file list is passed on, and idleness is not checked again here.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
            await Vm.AcceptDropAsync(files);
    }

    // ---- 中间编辑区：改文案 / 改起始时间 ----

    void OnTextLostFocus(object sender, RoutedEventArgs e) =>
        ((sender as FrameworkElement)?.DataContext as NarrationLineRow)?.CommitText();

    void OnStartLostFocus(object sender, RoutedEventArgs e) =>
        ((sender as FrameworkElement)?.DataContext as NarrationLineRow)?.CommitStart();

    // 更多音色（听一听 / 挑一个）：以本页所在窗口为 Owner 开 VoicePickerWindow
    void OnMoreVoices(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;
        var win = new VoicePickerWindow(vm.CreateVoicePicker())
            { Owner = Window.GetWindow(this) };
        // The voice changes only when the dialog returns true and a voice was chosen.
        if (win.ShowDialog() == true && win.Chosen is { } picked) vm.UseVoice(picked);
    }
}
