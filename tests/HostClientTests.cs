using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DormeVia.Host.Services;
using DormeVia.Protocol;
using Xunit;

namespace DormeVia.Tests;

public class HostClientTests
{
    [Fact]
    public async Task Registers_goes_online_and_saves_the_servers_id()
    {
        using var h = new Harness();
        var (client, _, path) = h.StartHost();
        var reg = await h.Next<RegisterMsg>(MsgType.Register);
        // A fresh host registers with an empty id and asks for consent by default; the nine-digit
        // id the server assigns must also be written to the config file at path.
        Assert.Equal("", reg.Id);
        Assert.True(reg.RequireAccept);
        await Harness.Until(() => client.State == HostState.Online);
        Assert.Matches("^[0-9]{9}$", client.Id);
        Assert.Equal(client.Id, HostConfig.Load(path).Id);
    }

    [Fact]
    public async Task An_id_taken_by_another_token_is_cleared_and_a_new_one_registered()
    {
        using var h = new Harness();
        var (first, _, _) = h.StartHost();
        await Harness.Until(() => first.State == HostState.Online);
        // The second host is given the first host's id before it runs, so the server refuses it;
        // the host must then clear config.Id and register again to get a different id.
        var (second, config, _) = h.StartHost((c, _) => c.Id = first.Id);
        await Harness.Until(() => second.LastError == "ID already taken");
        Assert.Equal("", config.Id);
        await Harness.Until(() => second.State == HostState.Online);
        Assert.Matches("^[0-9]{9}$", second.Id);
        Assert.NotEqual(first.Id, second.Id);
    }

    [Fact]
    public async Task New_pin_is_sent_and_shown()
    {
        using var h = new Harness();
        var (client, _, _) = h.StartHost();
        await Harness.Until(() => client.State == HostState.Online);
        var old = client.Pin;
        await client.RefreshPinAsync();
        // Next skips the earlier Register message, so this is the SetPin that RefreshPinAsync
        // sent.
        var set = await h.Next<SetPinMsg>(MsgType.SetPin);
        Assert.Matches("^[0-9]{6}$", set.Pin);
        Assert.Equal(set.Pin, client.Pin);
        Assert.NotEqual(old, client.Pin);
    }

    [Fact]
    public async Task A_connection_request_is_answered_with_its_session_id()
    {
        using var h = new Harness();
        var (client, _, _) = h.StartHost();
        var asked = new TaskCompletionSource<AcceptRequestMsg>();
        client.AcceptRequested += r => asked.TrySetResult(r);
        await Harness.Until(() => client.State == HostState.Online);
        await h.Server.CommandAsync("request Ann Acme");
        var request = await asked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("Ann", "Acme"), (request.ViewerName, request.ViewerCompany));
        // Declines the request; the answer must carry the same session id.
        await client.RespondAsync(request.SessionId, false);
        var answer = await h.Next<AcceptResponseMsg>(MsgType.AcceptResponse);
        Assert.Equal(new AcceptResponseMsg(request.SessionId, false), answer);
    }

    [Fact]
    public async Task Settings_register_again_with_the_consent_flag_and_password_hash()
    {
        using var h = new Harness();
        var (client, _, _) = h.StartHost();
        // Consumes the first Register so each later Next returns the registration caused by one
        // settings change.
        await h.Next<RegisterMsg>(MsgType.Register);
        await Harness.Until(() => client.State == HostState.Online);

        client.SetRequireAccept(false);
        var reg = await h.Next<RegisterMsg>(MsgType.Register);
        Assert.False(reg.RequireAccept);
        Assert.Null(reg.PwHash);

        client.SetPermanentPassword("correct horse battery");
        reg = await h.Next<RegisterMsg>(MsgType.Register);
        // Recomputes the hash from the salt in the message with PBKDF2-SHA256, 100000 iterations
        // and 32 bytes, then base64; it must equal the hash the client sent.
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes("correct horse battery"),
            Convert.FromBase64String(reg.PwSalt!), 100000, HashAlgorithmName.SHA256, 32);
        Assert.Equal(reg.PwHash, Convert.ToBase64String(hash));

        // A null password clears it, so the next registration carries neither salt nor hash.
        client.SetPermanentPassword(null!);
        reg = await h.Next<RegisterMsg>(MsgType.Register);
        Assert.Null(reg.PwSalt);
        Assert.Null(reg.PwHash);
    }

    [Fact]
    public async Task A_resume_ticket_registers_as_the_pin_without_the_consent_prompt()
    {
        using var h = new Harness();
        // The ticket is set before RunAsync, so the very first registration uses it as the PIN
        // without asking for consent.
        h.StartHost((_, c) => c.UseResumeTicket("4711471147"));
        var reg = await h.Next<RegisterMsg>(MsgType.Register);
        Assert.Equal("4711471147", reg.Pin);
        Assert.False(reg.RequireAccept);
    }

    [Fact]
    public void Wire_packs_and_unpacks_a_record_and_refuses_a_broken_one()
    {
        var sent = new InputMsg(1, "key", 2, 3, 0, -120, 0x41, true);
        var packed = Wire.Pack(MsgType.Input, sent);
        Assert.Equal((byte)MsgType.Input, packed[0]);
        Assert.Equal(sent, Wire.Unpack<InputMsg>(packed));
        // Cutting the last three bytes must make TryUnpack return false rather than throw.
        Assert.False(Wire.TryUnpack(packed[..^3], out InputMsg _));
    }
}
