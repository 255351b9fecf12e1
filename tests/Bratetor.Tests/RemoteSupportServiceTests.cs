/*
 * Starts the real bratetor-remote executable from the test output folder through
 * RemoteSupportService, and checks the process table to see whether the agent runs. The tests
 * check that Stop ends the agent quietly, that a refused session and an expired one end it through
 * different events, and that a missing executable fails at Start.
 */
using System.Diagnostics;
using Bratetor.Services;

namespace Bratetor.Tests;

public class RemoteSupportServiceTests
{
    /// <summary>
    /// Caps the wait for an event raised by the agent's exit or by expiry, so a broken service
    /// fails the test instead of hanging.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);
    private static readonly string AgentPath = Path.Combine(AppContext.BaseDirectory, "bratetor-remote.exe");

    private static RemoteSupportSession Session(string token, TimeSpan expiresIn) =>
        new("123456789", token, DateTimeOffset.Now.Add(expiresIn));

    /// <summary>
    /// Each Process from GetProcesses is disposed after its name and exit state are read.
    /// </summary>
    private static bool AgentIsRunning() => Process.GetProcesses().Any(process =>
    {
        using (process)
            return process.ProcessName.StartsWith("bratetor-remote", StringComparison.Ordinal) && !process.HasExited;
    });

    [Fact]
    public async Task StartedAgentRunsUntilStoppedWithoutAStoppedEvent()
    {
        using var service = new RemoteSupportService();
        var stopped = false;
        service.Stopped += (_, _) => stopped = true;
        var session = Session("agent-token", TimeSpan.FromMinutes(30));

        service.Start(session);
        // The half-second delays give the process time to start, and later to exit, before its
        // presence is checked.
        await Task.Delay(500);
        Assert.Equal((SupportState.Running, session.ExpiresAt), (service.State, service.ExpiresAt));
        Assert.True(AgentIsRunning());

        service.Stop();
        await Task.Delay(500);
        Assert.Equal(SupportState.Idle, service.State);
        Assert.False(stopped);
        Assert.False(AgentIsRunning());
    }

    [Fact]
    public async Task AgentThatRefusesTheSessionRaisesStoppedWithItsExitCodeAndDiagnostic()
    {
        using var service = new RemoteSupportService();
        var stopped = new TaskCompletionSource();
        service.Stopped += (_, _) => stopped.TrySetResult();

        // With an empty token the agent exits with code 2 and mentions --token in its diagnostic.
        service.Start(Session("", TimeSpan.FromMinutes(30)));
        await stopped.Task.WaitAsync(Patience);

        Assert.Equal((SupportState.Idle, 2), (service.State, service.LastExitCode));
        Assert.Contains("--token", service.LastDiagnostic);
    }

    [Fact]
    public async Task ExpiredSessionEndsTheAgentAndRaisesExpired()
    {
        using var service = new RemoteSupportService();
        var expired = new TaskCompletionSource();
        var stopped = false;
        service.Expired += (_, _) => expired.TrySetResult();
        service.Stopped += (_, _) => stopped = true;

        service.Start(Session("agent-token", TimeSpan.FromSeconds(1)));
        await expired.Task.WaitAsync(Patience);
        // Waiting after Expired lets the agent finish exiting and shows that no Stopped event
        // follows the expiry.
        await Task.Delay(500);

        Assert.Equal(SupportState.Idle, service.State);
        Assert.False(AgentIsRunning());
        Assert.False(stopped);
    }

    [Fact]
    public void MissingAgentCannotStart()
    {
        var aside = AgentPath + ".aside";
        // The executable is moved aside and restored in finally, so other tests that start the
        // agent still find it.
        File.Move(AgentPath, aside);
        try
        {
            using var service = new RemoteSupportService();
            Assert.Throws<FileNotFoundException>(() => service.Start(Session("agent-token", TimeSpan.FromMinutes(30))));
            Assert.Equal(SupportState.Idle, service.State);
        }
        finally
        {
            File.Move(aside, AgentPath);
        }
    }
}
