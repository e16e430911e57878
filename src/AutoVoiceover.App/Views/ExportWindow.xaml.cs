/*
 * Dialog around the export view model: its Close callback ends the dialog with true, the preview
 * renders once loaded, and Stop runs when closed.
 */
using System.Windows;
using AutoVoiceover.App.Services;
using AutoVoiceover.App.ViewModels;

namespace AutoVoiceover.App.Views;

public partial class ExportWindow : Window
{
    public ExportWindow(ExportOptionsViewModel vm)
    {
        InitializeComponent();
        ThemeService.Attach(this);
        DataContext = vm;
        vm.Close = () => DialogResult = true;
        Loaded += async (_, _) => await vm.RenderPreviewAsync();
        Closed += (_, _) =>
        {
            vm.Stop();
        };
    }
}
