namespace NorvoRio.Remote.Core.Protocol;

/// <summary>Kind of cursor update.</summary>
public enum CursorType : byte
{
    /// <summary>
    /// Numbering starts at 1, so a zero byte names no cursor kind.
    /// </summary>
    Shape = 1,
    ShapeRef = 2,
    Position = 3,
}
