using System;

namespace NorvoRio.Remote.Core.Api;

/// <summary>
/// Permissions are held as plain strings; UserId is nullable, so an entry can name a user by
/// UserName alone, without an Id.
/// </summary>
public sealed record AccessEntry(Guid Id, Guid? UserId, string UserName, string[] Permissions);
/// <summary>
/// ExpiresAt carries no time zone of its own.
/// </summary>
public sealed record EnrollmentCode(string Code, DateTime ExpiresAt);
public sealed record AuditEntry(DateTime At, string Action, string UserName, string DeviceId, string Ip, string Details);

/// <summary>Recibe la oferta de sesión que el agente le entrega a la app NorvoRio Remoto local.</summary>
public sealed record IncomingSession(
   string SessionId,
   string Mode,
   string TechnicianName,
   string Organization,
   string RelayHost,
   int RelayPort,
   string HostRelayToken,
   string[] Permissions);
