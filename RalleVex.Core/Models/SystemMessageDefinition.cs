namespace RalleVex.Core.Models;

public enum SystemMessageSeverity
{
    Info,
    Warning,
    Critical,
}

/// <summary>Banner text of system-message.json in the channel folder on the sync server.</summary>
public sealed class SystemMessageDefinition
{
    public bool IsActive { get; set; }

    public SystemMessageSeverity Severity { get; set; }

    public string Message { get; set; } = string.Empty;
}
