namespace NorvoRio.Remote.Core.Transport;

/// <summary>Priority level for outgoing data.</summary>
public enum SendPriority : int
{
    /// <summary>Highest priority.</summary>
    High = 0,

    /// <summary>Video data.</summary>
    Video = 1,

    /// <summary>Bulk data.</summary>
    Bulk = 2,
}
