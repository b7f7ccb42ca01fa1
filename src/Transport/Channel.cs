namespace NorvoRio.Remote.Core.Transport;

/// <summary>Logical multiplexing channel on a host connection.</summary>
public enum Channel : byte
{
    /// <summary>Control messages.</summary>
    Control = 0,

    /// <summary>Video frames.</summary>
    Video = 1,

    /// <summary>Viewer→host input events (pointer + keyboard).</summary>
    Input = 2,

    /// <summary>Cursor shape / position updates.</summary>
    Cursor = 3,

    /// <summary>Acknowledgements for reliable delivery.</summary>
    Ack = 4,

    /// <summary>Clipboard content exchange.</summary>
    Clipboard = 5,

    /// <summary>File transfer.</summary>
    File = 6,

    /// <summary>Keep-alive and RTT measurement.</summary>
    Ping = 7,

    /// <summary>Authentication.</summary>
    Auth = 8,
}
