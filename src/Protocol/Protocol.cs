using System.Text.Json.Serialization;

namespace NorvoRio.Remote.Core.Protocol;

// ---------------------------------------------------------------- auth stage

/// <summary>Opening hello of the auth stage.</summary>
public sealed record AuthHello(int Version, string Ticket, bool UsePassword) : AuthMessage;

/// <summary>SRP-6a challenge: the host's salt and public value.</summary>
public sealed record SrpChallenge(byte[] Salt, byte[] B) : AuthMessage;

/// <summary>SRP-6a response: the viewer's public value and key confirmation.</summary>
public sealed record SrpResponse(byte[] A, byte[] Confirm) : AuthMessage;

/// <summary>Auth outcome; may carry the host's confirmation tag and grants.</summary>
public sealed record AuthResult(bool Ok, string Error, byte[]? HostConfirm, string[]? Permissions,
                                int RetryAfterSeconds = 0) : AuthMessage;

// ------------------------------------------------------------ control stage

/// <summary>
/// Control messages, represented as one record family serialized with a
/// type discriminator (`t`).
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "t")]
[JsonDerivedType(typeof(HostInfo), "host")]
[JsonDerivedType(typeof(SelectMonitor), "monitor")]
[JsonDerivedType(typeof(QualitySettings), "quality")]
[JsonDerivedType(typeof(RequestKeyFrame), "key")]
[JsonDerivedType(typeof(PermissionsChanged), "perms")]
[JsonDerivedType(typeof(SessionEnd), "end")]
[JsonDerivedType(typeof(ReleaseAllInput), "release")]
[JsonDerivedType(typeof(ViewerStats), "stats")]
[JsonDerivedType(typeof(HostStats), "hstats")]
[JsonDerivedType(typeof(ClipboardModeChanged), "clipmode")]
[JsonDerivedType(typeof(RemoteRestart), "restart")]
[JsonDerivedType(typeof(SendCtrlAltDel), "cad")]
[JsonDerivedType(typeof(HostNotice), "notice")]
public abstract record ControlMessage;

/// <summary>Per-monitor geometry and primary flag.</summary>
public sealed record MonitorDescriptor(int Index, string Name, int Left, int Top,
                                       int Width, int Height, bool Primary);

/// <summary>Description of the host: name, OS, monitors, grants and capabilities.</summary>
public sealed record HostInfo(string HostName, string Os, MonitorDescriptor[] Monitors,
                              int ActiveMonitor, string[] Permissions,
                              string Encoder, bool Unattended, bool CanSendCtrlAltDel,
                              string ClipboardPolicy) : ControlMessage;
