/*
 * Runs the payroll mail program's entry point against an in-process SMTP server and checks what
 * that server receives. Serve binds a server to a free loopback port. It registers this instance
 * as the message store and a fixed payroll/secret authenticator, and counts QUIT commands in
 * quits. SaveAsync appends each stored letter to got, which the tests then inspect. Every server
 * started by one test stops through the shared token in DisposeAsync.
 */
using System.Buffers;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace PayrollMailClient.Tests;

// Each test starts the SmtpServer package on a loopback port, with this class as its message store,
// and calls the program's own entry point with ten arguments, as a user types them.
public class MailTests : IMessageStore, IAsyncLifetime
{
    /// <summary>
    /// Raw letter text, whether the session's pipe was secure, and the authenticated user. It is
    /// locked because SaveAsync runs on server tasks.
    /// </summary>
    readonly List<(string Text, bool Secure, string User)> got = new();
    readonly CancellationTokenSource stop = new();
    int quits;
    readonly string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "payslip.txt");

    public MailTests() => File.WriteAllText(file, "net pay 1000");

    // IAsyncLifetime, not IDisposable: the server disposes a disposable message store after each letter.
    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Cancelling the one shared token stops every server this test started, since each StartAsync
    /// received it.
    /// </summary>
    public Task DisposeAsync() => Task.Run(stop.Cancel);

    public Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        lock (got) got.Add((Encoding.ASCII.GetString(buffer), context.Pipe.IsSecure, context.Authentication.User));
        return Task.FromResult(SmtpResponse.Ok);
    }

    int Serve(Action<EndpointDefinitionBuilder>? endpoint = null)
    {
        // Binding port 0 lets the OS choose a free port, which is then released so the SMTP server
        // can bind it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(b => { b.Endpoint(new IPEndPoint(IPAddress.Loopback, port)); endpoint?.Invoke(b); }).Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(this);
        services.Add(new DelegatingUserAuthenticator((user, password) => user == "payroll" && password == "secret"));
        var server = new SmtpServer.SmtpServer(options, services);
        // Each new session gets its own handler, so quits counts QUIT commands across all sessions
        // of this server.
        server.SessionCreated += (_, e) => e.Context.CommandExecuting += (_, c) => { if (c.Command is QuitCommand) Interlocked.Increment(ref quits); };
        // The start task is not awaited, so the server keeps running until stop is cancelled.
        _ = server.StartAsync(stop.Token);
        // StartAsync can return before the socket listens, so this waits up to 5000 ms for the
        // port to appear among active listeners.
        SpinWait.SpinUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port), 5000);
        return port;
    }

    string[] Args(int port, string user = "", string password = "", string ssl = "0") =>
        new[] { "127.0.0.1", port.ToString(), "hr@example.com", "staff@example.com", "Payslip", "See attached.", file, user, password, ssl };

    /// <summary>
    /// Invokes the program's Main with one string array; the cast relies on Main returning an int
    /// exit code.
    /// </summary>
    static int Run(string[] args) => (int)Assembly.Load("PayrollMailClient").EntryPoint!.Invoke(null, new object[] { args })!;

    [Fact]
    public void SendsLetterWithAttachment()
    {
        Assert.Equal(0, Run(Args(Serve())));
        var text = Assert.Single(got).Text;
        foreach (var part in new[] { "From: hr@example.com", "To: staff@example.com", "Subject: Payslip", "See attached.", "payslip.txt", Convert.ToBase64String(Encoding.ASCII.GetBytes("net pay 1000")) })
            Assert.Contains(part, text);
        // The QUIT can arrive after SaveAsync has stored the letter, so this polls rather than
        // reading once.
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref quits) == 1, 5000), "the session was not closed with QUIT");
    }

    [Fact]
    public void SendsCredentialsOnlyWhenBothGiven()
    {
        int port = Serve(b => b.AuthenticationRequired().AllowUnsecureAuthentication());
        Assert.Equal(0, Run(Args(port, "payroll", "secret")));
        Assert.Equal("payroll", Assert.Single(got).User);
        // With an empty password and authentication required, the program exits with 1 and no
        // second letter is stored.
        Assert.Equal(1, Run(Args(port, "payroll", "")));
        Assert.Single(got);
    }

    [Fact]
    public void SendsOverStartTls()
    {
        var cert = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
#pragma warning disable SYSLIB0014
        // The callback is process-wide. It accepts only the certificate whose hash matches the
        // self-signed one created here.
        ServicePointManager.ServerCertificateValidationCallback = (_, c, _, _) => c!.GetCertHashString() == cert.GetCertHashString();
#pragma warning restore SYSLIB0014
        Assert.Equal(0, Run(Args(Serve(b => b.Certificate(cert)), ssl: "1")));
        Assert.True(Assert.Single(got).Secure);
        // This server has no certificate, so the secure run fails with exit code 1.
        Assert.Equal(1, Run(Args(Serve(), ssl: "1")));
        Assert.Single(got);
    }

    [Fact]
    public void FailsWithCodeOne()
    {
        var args = Args(Serve());
        // Only nine arguments are passed, and the run must fail.
        Assert.Equal(1, Run(args[..9]));
        // The port argument becomes "x".
        Assert.Equal(1, Run(args.Select((a, i) => i == 1 ? "x" : a).ToArray()));
        File.Delete(file);
        Assert.Equal(1, Run(args));
        Assert.Empty(got);
    }
}
