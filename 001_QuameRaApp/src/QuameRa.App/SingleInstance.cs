using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using QuameRa.App.ViewModels;

namespace QuameRa.App;

/// <summary>
/// Keeps one copy of the app running. A second copy sends its arguments to the first and closes, so
/// two copies never scan and race over the items being cleaned.
/// </summary>
public static class SingleInstance
{
    // Per user and per session, so one user's instance doesn't block another's.
    private static readonly string Name = $"{AppInfo.Id}-{Environment.UserName}-{Process.GetCurrentProcess().SessionId}";

    private static Mutex? _mutex;

    /// <summary>True when another copy of the app is already running - checked before any WPF starts.</summary>
    public static bool IsRunning
    {
        get
        {
            try
            {
                // Dispose the probe handle at once, since holding it would keep the named mutex
                // alive after the owner exits.
                return Mutex.TryOpenExisting(@"Local\" + Name, out var mutex) && DisposeAndTrue(mutex);
            }
            catch (UnauthorizedAccessException)
            {
                // It exists but belongs to someone we can't open - either us elsewhere
                // or another account. Say it's running rather than starting a second copy.
                return true;
            }
        }
    }

    static bool DisposeAndTrue(Mutex mutex)
    {
        mutex.Dispose();
        return true;
    }

    /// <summary>
    /// Claims the single-instance mutex. Call this before WPF starts, so we don't spin up the
    /// window just to hand the arguments over.
    /// <para>
    /// With <paramref name="waitForPrevious"/>, a copy that is just shutting down may still hold the
    /// mutex for a moment. So we wait a few seconds for it to let go before concluding someone else
    /// is already running.
    /// </para></summary>
    public static bool Claim(bool waitForPrevious = false)
    {
        try
        {
            if (!waitForPrevious)
            {
                // When the mutex already existed, created is false and the initial-ownership
                // request is ignored, so this copy owns nothing.
                _mutex = new Mutex(true, @"Local\" + Name, out var created);
                return created;
            }

            _mutex = new Mutex(false, @"Local\" + Name);
            // False after ten seconds means another copy still holds it.
            try { return _mutex.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { return true; }
        }
        catch (UnauthorizedAccessException)
        {
            // The mutex exists but belongs to someone we can't open (SYSTEM, another elevated
            // account). We can't claim it, so we must NOT run as a duplicate - the caller treats
            // false as "don't start".
            return false;
        }
    }

    /// <summary>
    /// Passes the arguments to the already-running copy and returns. Keeping this small lets the
    /// second copy exit before WPF starts, so it doesn't flash up a window at all.
    /// </summary>
    public static void SendToFirst(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            pipe.Connect(2000);
            // Arguments are newline-joined, so one containing a newline arrives split in two, and
            // empty ones are dropped by the listener.
            var data = Encoding.UTF8.GetBytes(string.Join("\n", args));
            pipe.Write(data, 0, data.Length);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The first copy is going away, so there's nowhere to send this anyway.
        }
    }


    /// <summary>
    /// The pipe the first copy listens on, open only to the current user's account.
    /// </summary>
    static NamedPipeServerStream CreateServer()
    {
        using var me = WindowsIdentity.GetCurrent();
        var user = me.User!;

        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        acl.SetOwner(user);

        try
        {
            return NamedPipeServerStreamAcl.Create(
                Name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, acl);
        }
        catch (UnauthorizedAccessException)
        {
            // Couldn't apply the ACL (exotic token, group policy). Fall back to the current
            // user's processes only.
            return new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        }
    }

    /// <summary>
    /// Waits for later copies, one connection at a time, and hands each one's arguments to
    /// <paramref name="onArgs"/> on the UI thread.
    /// </summary>
    public static void Listen(Action<string[]> onArgs)
    {
        // Taken on the calling thread, so Listen needs a WPF Application to exist already.
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // The server allows one instance, so each connection gets a fresh server,
                    // disposed before the next is created.
                    await using var pipe = CreateServer();
                    await pipe.WaitForConnectionAsync();
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    // Reads until the sending copy disposes its end of the pipe.
                    var text = await reader.ReadToEndAsync();
                    var args = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    // BeginInvoke doesn't wait for the handler, so the loop goes straight back to
                    // listening.
                    dispatcher.BeginInvoke(() => onArgs(args));
                }
                catch (IOException) { await Task.Delay(500); }
            }
        });
    }
}
