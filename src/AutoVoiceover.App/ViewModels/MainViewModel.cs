using AutoVoiceover.App.Localization;
using AutoVoiceover.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AutoVoiceover.App.ViewModels;

public partial class MainViewModel : LocalizedObservable
{
    public LicenseViewModel License { get; }

    public UpdateViewModel Update { get; }

    public Action? ShowSettings { get; set; }

    /// <summary>
    /// True while the app has unfinished user work. Checked before an update install.
    /// Defaults to false.
    /// </summary>
    public Func<bool> WorkInProgress { get; set; } = () => false;

    public MainViewModel()
    {
        // The lambda reads WorkInProgress at call time, so a delegate assigned after construction
        // is the one consulted.
        Update = new UpdateViewModel(() => WorkInProgress());
        License = new LicenseViewModel(LicenseService.Create());
    }

    [RelayCommand]
    private void OpenSettings() => ShowSettings?.Invoke();

    /// <summary>
    /// Only logs; gating itself is raised by LicenseViewModel.AccessChanged.
    /// </summary>
    public void OnLicenseAccessChanged() =>
        AppLog.Write("license", $"access changed: proAccess={License.HasProAccess}");
}
