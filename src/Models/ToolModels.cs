namespace ShortcutToolkit.Models
{
    /// <summary>Install state of one tool (ToolInstallState keys them by name).</summary>
    public sealed class InstalledToolState
    {
    }

    /// <summary>One tool of the official tools manifest.</summary>
    public class OfficialToolDefinition
    {
    }
}
