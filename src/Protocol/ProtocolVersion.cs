namespace NorvoRio.Remote.Core.Protocol;

/// <summary>Protocol version the central module implements.</summary>
public static class ProtocolVersion
{
    /// <summary>Current protocol version.</summary>
    public const int Current = 1;
}
