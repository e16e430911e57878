namespace AutoVoiceover.App.Views;

/// <summary>Which section the settings window scrolls to when it opens.</summary>
public enum SettingsFocus
{
    /// <summary>
    /// None leaves the scroll position alone; the others pick a section.
    /// </summary>
    None,
    License,
    ApiKeys,
}
