/*
 * SrpAuth.Server and SrpAuth.Client run an SRP exchange tied to shared channel-binding bytes.
 * Start gives salt and B, Respond gives A and the viewer's proof, and Finish gives the host's
 * confirmation or null. The cases are a loosely typed right password, a wrong password, another
 * binding and a zero client public value.
 */
using System.Security.Cryptography;
using NorvoRio.Remote.Core.Security;

namespace NorvoRio.Remote.Core.Tests;

public class SrpAuthTests
{
    private static readonly byte[] Binding = RandomNumberGenerator.GetBytes(64);

    [Fact]
    public void RightPassword_TypedLoosely_ConfirmsBothSides()
    {
        var server = new SrpAuth.Server("ABCD2345", Binding);
        var (salt, b) = server.Start();
        var client = new SrpAuth.Client(Binding);

        // A leading space, lowercase letters, a dash and an inner space still match ABCD2345.
        var (a, viewerConfirm) = client.Respond(" abcd-23 45", salt, b);
        var hostConfirm = server.Finish(a, viewerConfirm);

        Assert.NotNull(hostConfirm);
        Assert.True(client.VerifyHost(hostConfirm));
        // The viewer's own proof does not pass as the host's, so the two confirmations differ by
        // direction.
        Assert.False(client.VerifyHost(viewerConfirm));
    }

    [Theory]
    [InlineData("ABCD2346", false)]
    [InlineData("ABCD2345", true)]
    public void WrongPasswordOrOtherChannel_GivesNoHostConfirm(string typed, bool otherBinding)
    {
        var server = new SrpAuth.Server("ABCD2345", Binding);
        var (salt, b) = server.Start();
        var client = new SrpAuth.Client(otherBinding ? RandomNumberGenerator.GetBytes(64) : Binding);

        var (a, viewerConfirm) = client.Respond(typed, salt, b);

        Assert.Null(server.Finish(a, viewerConfirm));
    }

    [Fact]
    public void ZeroClientPublic_IsRefused()
    {
        var server = new SrpAuth.Server("ABCD2345", Binding);
        server.Start();

        // A zero client public value is refused whatever proof comes with it.
        Assert.Null(server.Finish([0], new byte[32]));
    }
}
