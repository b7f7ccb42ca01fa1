namespace NorvoRio.Remote.Core.Protocol;

/// <summary>Kind of viewer input event.</summary>
public enum InputType : byte
{
    /// <summary>
    /// Numbering starts at 1; zero matches no input kind.
    /// </summary>
    MouseMove = 1,
    MouseButton = 2,
    Wheel = 3,
    Key = 4,
    Text = 5,
}

/// <summary>Mouse button for MouseMove/MouseButton events.</summary>
public enum MouseButton : byte
{
    /// <summary>
    /// Left is zero, the enum's default value.
    /// </summary>
    Left = 0,
    Right = 1,
    Middle = 2,
    X1 = 3,
    X2 = 4,
}
