namespace NorvoRio.Remote.Core.Transport;

/// <summary>
/// A connection the transport layer has established, before any session is layered
/// on top of it.
///
/// This is the whole point of the race: callers get back something they can run the
/// normal viewer or host session over without caring whether it is a direct
/// connection or one that went through the relay.
/// </summary>
public sealed record EstablishedLink(Stream Stream, string Transport, string Remote) : IAsyncDisposable
{
    /// <summary>
    /// The link owns its stream, and disposing the link disposes the stream exactly as given.
    /// </summary>
    public ValueTask DisposeAsync() => Stream.DisposeAsync();
}
