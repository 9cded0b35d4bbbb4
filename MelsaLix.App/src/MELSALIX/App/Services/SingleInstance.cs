using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaLix.App.Services;

/// <summary>
/// One copy at a time: a later launch hands its message to the running copy through a pipe
/// that only the same user can open, and leaves.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex? _mutex;
    private NamedPipeServerStream? _listening;
    private readonly CancellationTokenSource _cts = new();

    public SingleInstance()
    {
        try
        {
            // The Local\ prefix keeps the name per session. The mutex is owned at once, and
            // "first" tells whether this call created it.
            _mutex = new Mutex(true, @"Local\MELSALIX.App", out bool first);
            IsFirst = first;
        }
        catch(UnauthorizedAccessException)
        {
            // A copy this user may not open already holds it: treat this launch as a later one.
            IsFirst = false;
        }
    }

    public bool IsFirst { get; }

    /// <summary>
    /// Session and user name in the pipe name keep copies in other sessions or accounts apart.
    /// </summary>
    private static string PipeName =>
        $"MELSALIX.App.{System.Diagnostics.Process.GetCurrentProcess().SessionId}.{Environment.UserName}";

    /// <summary>Hands a message to the copy that is already running. Gives up after two seconds if there is no one to hear it.</summary>
    public static void SendToFirst(string message)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most two seconds; failures are swallowed, so the message is simply lost.
            pipe.Connect(2_000);
            using var writer = new StreamWriter(pipe);
            // Disposing the writer flushes and closes the pipe, which ends the reader's
            // ReadToEndAsync on the other side.
            writer.Write(message);
        }
        catch(Exception ex) when(ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Listens for the rest. The pipe is opened for each conversation, so one broken conversation costs nothing.</summary>
    public void Listen(Action<string> onMessage) => Task.Run(async () =>
    {
        while(!_cts.IsCancellationRequested)
        {
            try
            {
                // One instance at a time, default buffers, and an access list for the current user
                // only.
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, CurrentUserOnly());
                // Kept so Dispose can close the pipe and end a pending wait.
                _listening = server;
                await server.WaitForConnectionAsync(_cts.Token);
                using var reader = new StreamReader(server);
                string text = await reader.ReadToEndAsync();
                // Empty messages and those of 8192 characters or more are dropped; the length is
                // checked before trimming.
                if(text.Length is > 0 and < 8192)
                    onMessage(text.Trim());
            }
            catch(Exception ex) when(ex is OperationCanceledException or ObjectDisposedException)
            {
                // A cancellation ends the loop; any other disposal starts a new conversation.
                if(_cts.IsCancellationRequested)
                    break;
            }
            catch(IOException)
            {
                // A short pause, so a pipe that keeps failing does not spin the loop.
                await Task.Delay(200);
            }
        }
    });

    public void Dispose()
    {
        _cts.Cancel();
        _listening?.Dispose();
        // Released only by the copy that owns it. ReleaseMutex throws ApplicationException when
        // the calling thread does not hold it, which can happen if Dispose runs on another thread.
        if(IsFirst && _mutex is not null)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch(ApplicationException)
            {
            }
        }

        _mutex?.Dispose();
    }

    private static PipeSecurity CurrentUserOnly()
    {
        using WindowsIdentity me = WindowsIdentity.GetCurrent();
        var security = new PipeSecurity();
        // Only the current user's SID is granted access to the pipe.
        security.AddAccessRule(new PipeAccessRule(me.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }
}
