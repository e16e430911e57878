namespace AutoVoiceover.App.ViewModels;

public sealed partial class NarrationViewModel
{
}
