using System.Text.Json.Serialization;

namespace NorvoRio.Remote.Core.Protocol;

/// <summary>
/// Mesazhet e marrëveshjes SRP mes shikuesit dhe host-it, të dalluara nga fusha "t".
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "t")]
[JsonDerivedType(typeof(AuthHello),     "hello")]
[JsonDerivedType(typeof(SrpChallenge),  "srp1")]
[JsonDerivedType(typeof(SrpResponse),   "srp2")]
[JsonDerivedType(typeof(AuthResult),    "result")]
public abstract record AuthMessage;
