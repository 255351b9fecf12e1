using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Bratetor.Services;

public enum SupportState
{
    Idle,
    Running
}

/// <summary>
/// Runs the remote-support agent bratetor-remote.exe beside the app for one support session and
/// ends it when the session expires. Stopped and Expired are raised off the UI thread.
/// </summary>
public sealed class RemoteSupportService : IDisposable
{
    private const string AgentFileName = "bratetor-remote.exe";
    private readonly object _gate = new();
    private Process? _agent;
    private Timer? _expiryTimer;

    public SupportState State { get; private set; }
    public DateTimeOffset? ExpiresAt { get; private set; }
    public int? LastExitCode { get; private set; }
    /// <summary>The last line the agent wrote to its error output.</summary>
    public string? LastDiagnostic { get; private set; }

    /// <summary>The agent ended by itself while the session was running.</summary>
    public event EventHandler? Stopped;
    /// <summary>The session reached ExpiresAt; the agent has already been ended.</summary>
    public event EventHandler? Expired;

    public void Start(RemoteSupportSession session)
    {
        var path = Path.Combine(AppContext.BaseDirectory, AgentFileName);
        if (!File.Exists(path))
            throw new FileNotFoundException("원격지원 프로그램(bratetor-remote.exe)을 찾지 못했습니다. 앱을 다시 설치해 주세요.", path);
        Stop();
        var startInfo = new ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        foreach (var argument in new[] { "--room", session.Room, "--token", session.AgentToken })
            startInfo.ArgumentList.Add(argument);
        var agent = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        agent.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data)) LastDiagnostic = e.Data.Trim();
        };
        agent.Exited += (_, _) => OnAgentExited(agent);
        lock (_gate)
        {
            LastExitCode = null;
            LastDiagnostic = null;
            try
            {
                agent.Start();
            }
            catch (Win32Exception error)
            {
                agent.Dispose();
                throw new InvalidOperationException("원격지원 프로그램을 실행하지 못했습니다. " + error.Message, error);
            }
            agent.BeginErrorReadLine();
            _agent = agent;
            State = SupportState.Running;
            ExpiresAt = session.ExpiresAt;
            var dueIn = session.ExpiresAt - DateTimeOffset.Now;
            _expiryTimer = new Timer(_ => OnExpired(agent), null, dueIn > TimeSpan.Zero ? dueIn : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Ends the agent without raising Stopped.
    /// </summary>
    public void Stop()
    {
        Process? agent;
        lock (_gate)
        {
            agent = _agent;
            Release();
        }
        if (agent is not null) End(agent);
    }

    public void Dispose() => Stop();

    private void OnExpired(Process agent)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_agent, agent)) return;
            Release();
        }
        End(agent);
        Expired?.Invoke(this, EventArgs.Empty);
    }

    private void OnAgentExited(Process agent)
    {
        // The parameterless wait lets the error output drain, so LastDiagnostic holds the last line.
        agent.WaitForExit();
        var endedByItself = false;
        lock (_gate)
        {
            // Stop and expiry release the agent before ending it, so only an agent that ended by
            // itself is still the current one here.
            if (ReferenceEquals(_agent, agent))
            {
                LastExitCode = agent.ExitCode;
                Release();
                endedByItself = true;
            }
        }
        agent.Dispose();
        if (endedByItself) Stopped?.Invoke(this, EventArgs.Empty);
    }

    private void Release()
    {
        _expiryTimer?.Dispose();
        _expiryTimer = null;
        _agent = null;
        State = SupportState.Idle;
        ExpiresAt = null;
    }

    private static void End(Process agent)
    {
        try
        {
            agent.Kill(entireProcessTree: true);
            agent.WaitForExit(1500);
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            // The agent had already ended.
        }
    }
}
