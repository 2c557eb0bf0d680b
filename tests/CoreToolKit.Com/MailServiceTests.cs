/*
 * Tests MailService against an in-process SMTP server on a loopback port, whose message store
 * collects each received message as UTF-8 text. One test saves a config to a temp directory, loads
 * it back, and sends through all three send methods. The other two tests check that an invalid
 * recipient is rejected with the ConfigurationInvalid code before any connection, and that a
 * closed port reports failure through the Sent event.
 */
using System.Buffers;
using System.Text;
using CoreToolKit.Com.Mail;
using CoreToolKit.Utilities;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace Program.Tests.CoreToolKitCom;

public sealed class MailServiceTests
{
    /// <summary>
    /// Message store handed to the SMTP server. SaveAsync runs on server threads, so Messages is
    /// read or written only under a lock on the list itself.
    /// </summary>
    private sealed class Inbox : MessageStore
    {
        public readonly List<string> Messages = new();

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            lock (Messages) Messages.Add(Encoding.UTF8.GetString(buffer.ToArray()));
            // Answering Ok tells the server the message is accepted, which is what lets the client
            // report success.
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    [Fact]
    public async Task SavedConfigIsLoadedAndSendsToTheSmtpServer()
    {
        int port = Loopback.FreePort();
        var inbox = new Inbox();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        // The server resolves its message store from this provider, so adding inbox routes every
        // received message to it.
        services.Add(inbox);
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, port))).Build();
        using var stop = new CancellationTokenSource();
        var server = new SmtpServer.SmtpServer(options, services);
        // The start task is not awaited here: the server runs in the background until stop is
        // cancelled in the finally block.
        var running = server.StartAsync(stop.Token);
        string dir = Path.Combine(Path.GetTempPath(), "cc-mail-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The password is stored encrypted with Encryption.CryptString, and the whole config
            // round-trips through SaveConfig and FromConfig in a fresh temp directory.
            var original = new MailService(new MailServiceConfig
            {
                SmtpAccountEmail = "robot@example.com",
                RecipientEmail = "operator@example.com",
                SenderPassword = Encryption.CryptString("secret"),
                Host = "127.0.0.1",
                Port = port,
                EnableSsl = false
            });
            original.SaveConfig(dir);

            var loaded = MailService.FromConfig(dir);
            Assert.NotNull(loaded);
            Assert.Equal(port, loaded!.Config.Port);

            // Three messages are sent, one per send method: SendAsync and Send return a bool,
            // while SendDetailedAsync returns an outcome and takes a timeout in milliseconds.
            Assert.True(await loaded.SendAsync("Lot 42", "Fin de lot"));
            var detailed = await loaded.SendDetailedAsync("Lot 43", "Fin de lot", 10000);
            Assert.Equal(MailSendOutcome.Accepted, detailed.Outcome);
            Assert.True(loaded.Send("Lot 44", "Fin de lot"));

            // Delivery reaches the store asynchronously, so the test polls under the same lock
            // until all three messages have arrived before reading the first one.
            await Loopback.Until(() => { lock (inbox.Messages) return inbox.Messages.Count == 3; });
            Assert.Contains("Subject: Lot 42", inbox.Messages[0]);
            Assert.Contains("operator@example.com", inbox.Messages[0]);
        }
        finally
        {
            stop.Cancel();
            // Cancelling the token ends the server task with OperationCanceledException, which is
            // expected here and swallowed.
            try { await running; } catch (OperationCanceledException) { }
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task InvalidRecipientIsRejectedBeforeAnyConnection()
    {
        var service = new MailService(new MailServiceConfig
        {
            SmtpAccountEmail = "robot@example.com",
            RecipientEmail = "not an address",
            SenderPassword = "x",
            Host = "127.0.0.1",
            Port = Loopback.FreePort(),
            EnableSsl = false
        });

        // IsValidEmail accepts a domain with a non-ASCII letter but refuses text with spaces and
        // no @ sign.
        Assert.False(MailService.IsValidEmail("not an address"));
        Assert.True(MailService.IsValidEmail("operator@exämple.com"));
        // Nothing listens on the freshly freed port, so a Rejected outcome carrying the
        // ConfigurationInvalid code shows that the address check happens before any connection.
        var result = await service.SendDetailedAsync("s", "c", 5000);
        Assert.Equal(MailSendOutcome.Rejected, result.Outcome);
        Assert.Equal("ConfigurationInvalid", result.Code);
    }

    [Fact]
    public async Task ClosedSmtpPortReportsFailureThroughSent()
    {
        var service = new MailService(new MailServiceConfig
        {
            SmtpAccountEmail = "robot@example.com",
            RecipientEmail = "operator@example.com",
            SenderPassword = "x",
            Host = "127.0.0.1",
            Port = Loopback.FreePort(),
            EnableSsl = false
        });
        MailSentEventArgs? sent = null;
        // The handler keeps the last MailSentEventArgs. The test expects Sent to be raised even
        // when sending fails, with Success false and a non-empty error message.
        service.Sent += (_, e) => sent = e;

        Assert.False(await service.SendAsync("s", "c"));
        Assert.False(sent!.Success);
        Assert.False(string.IsNullOrEmpty(sent.ErrorMessage));
    }
}
