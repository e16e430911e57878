namespace AutoVoiceover.Core.Ai;

/// <summary>The model services the app talks to.</summary>
public static class LlmClient
{
    /// <summary>The vision provider a new project starts with: Qwen through DashScope.</summary>
    public const string DefaultProvider = "qwen";
}
