/*
 * Tickets signed with an ECDSA P-256 key must verify with their fields intact, and each kind of
 * broken token must give null with its own reason text. A token is three dot-separated parts. Each
 * fault changes either the ticket's times before signing or one part of the signed token after it.
 * ReplayCache accepts each nonce once.
 */
using System.Security.Cryptography;
using NorvoRio.Remote.Core.Security;

namespace NorvoRio.Remote.Core.Tests;

public class SessionTicketTests
{
    /// <summary>
    /// Now is fixed once so the ticket times and the time passed to Verify agree.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    private static readonly long Unix = Now.ToUnixTimeSeconds();

    private static SessionTicket Ticket(long issuedAt, long expiresAt) => new()
    {
        SessionId = "s-1", DeviceId = "d-1", TechnicianId = "t-1", TechnicianName = "Ana",
        OrganizationName = "Org", Mode = "ticket", Permissions = [Permissions.View, Permissions.Control],
        ViewerCertHash = "vch", IssuedAt = issuedAt, ExpiresAt = expiresAt, Nonce = "n-1",
    };

    [Fact]
    public void SignedTicket_Verifies_AndKeepsItsFields()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Issued 60 s ago and expiring in 540 s, the ticket spans 600 s, one less than the
        // lifetime case below that is refused.
        var ticket = Ticket(Unix - 60, Unix + 540);

        var back = SessionTicket.Verify(ticket.Sign(key), key, Now, out var error);

        Assert.Null(error);
        Assert.NotNull(back);
        Assert.Equal(ticket.Permissions, back.Permissions);
        // Permissions is an array, and record equality compares arrays by reference, so the
        // returned array is swapped in before the rest is compared.
        Assert.Equal(ticket with { Permissions = back.Permissions }, back);
    }

    [Theory]
    [InlineData("body", "Nënshkrimi i biletës s'është i vlefshëm.")]
    [InlineData("key", "Nënshkrimi i biletës s'është i vlefshëm.")]
    [InlineData("alg", "Algoritëm i papranuar.")]
    [InlineData("parts", "Bileta s'ka formatin e duhur.")]
    [InlineData("expired", "Bileta ka skaduar.")]
    [InlineData("future", "Bileta është lëshuar në të ardhmen.")]
    [InlineData("lifetime", "Afati i biletës është tepër i gjatë.")]
    public void BadTicket_IsRefusedWithItsReason(string fault, string expected)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // expired ends 31 s before Now, future starts 31 s after it, and lifetime spans 601 s.
        var token = fault switch
        {
            "expired" => Ticket(Unix - 100, Unix - 31).Sign(key),
            "future" => Ticket(Unix + 31, Unix + 100).Sign(key),
            "lifetime" => Ticket(Unix, Unix + 601).Sign(key),
            _ => Ticket(Unix, Unix + 300).Sign(key),
        };
        var parts = token.Split('.');
        // body keeps the header and signature but takes the middle part of a ticket granting all
        // permissions; alg replaces the header with one naming HS256; parts drops the signature.
        token = fault switch
        {
            "body" => $"{parts[0]}.{(Ticket(Unix, Unix + 300) with { Permissions = Permissions.All }).Sign(key).Split('.')[1]}.{parts[2]}",
            "alg" => $"{SessionTicket.B64("""{"alg":"HS256","typ":"PDR-TICKET"}"""u8)}.{parts[1]}.{parts[2]}",
            "parts" => $"{parts[0]}.{parts[1]}",
            _ => token,
        };

        var ticket = SessionTicket.Verify(token, fault == "key" ? otherKey : key, Now, out var error);

        Assert.Null(ticket);
        Assert.Equal(expected, error);
    }

    [Fact]
    public void ReplayCache_RefusesANoncesSecondUse()
    {
        var cache = new ReplayCache();

        Assert.True(cache.TryUse("n-1", Unix + 60));
        // The second use of n-1 is refused even though its expiry has not passed.
        Assert.False(cache.TryUse("n-1", Unix + 60));
        Assert.True(cache.TryUse("n-2", Unix + 60));
    }
}
