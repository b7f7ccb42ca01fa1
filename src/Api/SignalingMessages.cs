namespace NorvoRio.Remote.Core.Api;

/// <summary>Agente → servidor: sesión lista, con sus candidatos.</summary>
public sealed record SessionReady(string SessionId, string[] Candidates);

/// <summary>Servidor → agente: datos de la oferta de sesión.</summary>
public sealed record SessionOffer(
   string SessionId,
   string Ticket,
   string[] Candidates,
   string RelayHost,
   int RelayPort,
   string ViewerRelayToken,
   string HostCertHash,
   string DeviceName,
   string Mode);
