using System.ComponentModel;
using System.Windows;
using AutoVoiceover.App.Services;
using AutoVoiceover.App.ViewModels;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.App.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel main;
    private readonly NarrationViewModel narration;

    public MainWindow(MainViewModel main, NarrationViewModel narration)
    {
        InitializeComponent();
        this.main = main;
        this.narration = narration;
        DataContext = main;
        Page.DataContext = narration;
        ThemeService.Attach(this);
        PaintPill();
        // SetResourceReference already follows theme switches. This handler is for a licence
        // change that names a different token.
        main.License.PropertyChanged += (_, _) => PaintPill();
    }

    /// <summary>The pill's colour is the brush the licence state's token names.</summary>
    private void PaintPill() => LicensePill.SetResourceReference(ForegroundProperty, main.License.StatusToken);

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing mid-job would leave half-written files; an update install relies on this refusal too.
        if (narration.IsBusy)
        {
            e.Cancel = true;
            ThemedDialog.Warn(Loc.L("还有任务在处理，请先取消或等它完成再关闭。"), "AutoVoiceover");
        }
        // Still called when cancelled, so Closing subscribers see e.Cancel set.
        base.OnClosing(e);
    }
}
