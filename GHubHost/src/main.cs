/*
 * Runs as a browser native-messaging host. It reads one length-prefixed JSON request naming an
 * action, performs it under a per-user mutex, and writes back one length-prefixed JSON reply
 * holding a state and a message. HubControl decides the workflow and records which role was paused
 * in a per-session marker file. WindowsHub finds, stops and launches the client processes in the
 * current Windows session. Pause saves the running role before stopping the clients, and resume
 * relaunches that role before deleting the marker, so the marker file carries state from one host
 * run to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>The subset of G HUB operations used by this host.</summary>
internal interface IHub
{
    /// <summary>Gets a value indicating whether the installed application exists.</summary>
    bool Installed { get; }

    /// <summary>Returns the preferred role running in the current Windows session.</summary>
    string RunningRole();

    /// <summary>Stops this session's G HUB processes and verifies exit.</summary>
    void StopClients();

    /// <summary>Launches the installed executable outside the browser's process tree.</summary>
    void StartClient(string role);

    /// <summary>Determines whether the specified role is running in the session.</summary>
    bool IsRunning(string role);
}

/// <summary>Real Windows G HUB process controller.</summary>
internal sealed class WindowsHub : IHub
{
    /// <summary>
    /// Exe builds every executable path from this folder, so both Installed and the path check in
    /// Find depend on it.
    /// </summary>
    private readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LGHUB");
    /// <summary>
    /// Captured once so that Find can skip processes from other sessions and act only on the
    /// caller's desktop.
    /// </summary>
    private readonly int session = Process.GetCurrentProcess().SessionId;

    private static string Name(string role)
    {
        // Any role other than "app", including null or a misspelled value, maps to the agent
        // executable.
        return role == "app" ? "lghub" : "lghub_agent";
    }

    private string Exe(string role)
    {
        return Path.Combine(root, Name(role) + ".exe");
    }

    public bool Installed
    {
        get { return File.Exists(Exe("app")); }
    }

    /// <summary>
    /// Returns the role's processes in this session whose main module path equals the installed
    /// executable, compared case-insensitively. The caller owns the returned processes and must
    /// dispose them.
    /// </summary>
    private List<Process> Find(string role)
    {
        List<Process> matches = new List<Process>();
        try
        {
            foreach (Process candidate in Process.GetProcessesByName(Name(role)))
            {
                bool kept = false;
                try
                {
                    if (candidate.SessionId != session)
                        continue;
                    // Opening the handle can throw a Win32Exception, for example when access is
                    // denied. That exception is not caught for each candidate, so it ends the
                    // whole search through the outer handler.
                    _ = candidate.Handle;
                    if (candidate.HasExited ||
                        !string.Equals(candidate.MainModule.FileName, Exe(role), StringComparison.OrdinalIgnoreCase))
                        continue;
                    matches.Add(candidate);
                    kept = true;
                }
                catch (InvalidOperationException)
                {
                    // The process exited between enumeration and inspection.
                }
                finally
                {
                    // Rejected or failed candidates are disposed here, while kept ones pass to the
                    // returned list.
                    if (!kept)
                        candidate.Dispose();
                }
            }
            return matches;
        }
        catch
        {
            // On any failure, the processes already matched are disposed before the exception
            // propagates.
            foreach (Process candidate in matches)
                candidate.Dispose();
            throw;
        }
    }

    public bool IsRunning(string role)
    {
        List<Process> found = Find(role);
        foreach (Process process in found)
            process.Dispose();
        // Reading Count after disposal is fine, because only the list length is used.
        return found.Count > 0;
    }

    /// <summary>
    /// Prefers "app" when both roles run, and null means neither role is running.
    /// </summary>
    public string RunningRole()
    {
        if (IsRunning("app"))
            return "app";
        return IsRunning("agent") ? "agent" : null;
    }

    /// <summary>
    /// When graceful, this only asks the main window to close and does not wait. Otherwise it kills
    /// each process and waits up to 1.5 s for it to exit.
    /// </summary>
    private void Stop(string role, bool graceful)
    {
        List<Process> handles = Find(role);
        try
        {
            foreach (Process process in handles)
            {
                try
                {
                    if (process.HasExited)
                        continue;
                    if (graceful)
                        process.CloseMainWindow();
                    else
                    {
                        process.Kill();
                        process.WaitForExit(1500);
                    }
                }
                catch (InvalidOperationException)
                {
                    // The process exited before either stop method was called.
                }
            }
        }
        finally
        {
            foreach (Process process in handles)
                process.Dispose();
        }
    }

    public void StopClients()
    {
        // The close request gives the app a chance to shut itself down during the 650 ms pause
        // before any forced kill.
        Stop("app", true);
        Thread.Sleep(650);
        // Makes two kill passes, each followed by a 450 ms settle and a recheck. If either role
        // survives both passes, the exception asks the user to quit manually.
        for (int pass = 0; pass < 2; pass++)
        {
            Stop("app", false);
            Stop("agent", false);
            Thread.Sleep(450);
            if (RunningRole() == null)
                return;
        }
        throw new InvalidOperationException("G HUB is still running. Quit it from the notification area.");
    }

    public void StartClient(string role)
    {
        string executable = Exe(role);
        if (!File.Exists(executable))
            throw new FileNotFoundException("The installed G HUB executable is missing.");
        // Creating the process through WMI Win32_Process.Create makes it a child of the WMI
        // provider rather than of this host.
        using (ManagementClass processClass = new ManagementClass(@"\\.\root\cimv2:Win32_Process"))
        using (ManagementBaseObject inputParameters = processClass.GetMethodParameters("Create"))
        {
            // The path is quoted so that a directory containing spaces parses as a single
            // command-line token.
            inputParameters["CommandLine"] = "\"" + executable + "\"";
            inputParameters["CurrentDirectory"] = root;
            using (ManagementBaseObject result = processClass.InvokeMethod("Create", inputParameters, null))
            {
                // A non-zero ReturnValue from Create means the launch failed.
                if (Convert.ToUInt32(result["ReturnValue"]) != 0)
                    throw new InvalidOperationException("Windows could not launch G HUB.");
            }
        }

        // Polls 24 times at 250 ms, which is about 6 s. Running out of attempts is reported as an
        // error even though the launch may still finish later.
        for (int attempt = 0; attempt < 24; attempt++)
        {
            if (IsRunning(role))
                return;
            Thread.Sleep(250);
        }
        throw new InvalidOperationException("Launch was requested. Check G HUB, then retry if needed.");
    }
}

/// <summary>Workflow implementation kept independent from Windows side effects.</summary>
internal sealed class HubControl
{
    /// <summary>
    /// These are the state strings returned to the caller. "restore" means a marker exists but a
    /// client is running again.
    /// </summary>
    private const string Transition = "restore";
    private const string Paused = "paused";
    private const string Missing = "missing";
    private const string Running = "running";
    private const string Stopped = "stopped";

    private readonly string marker;
    private readonly IHub hub;

    /// <summary>Creates a controller using the supplied G HUB facility.</summary>
    public HubControl(IHub hub, string marker)
    {
        this.hub = hub;
        this.marker = marker;
    }

    /// <summary>Executes one validated user action.</summary>
    public string Execute(string action)
    {
        if (action != "status" && action != "pause" && action != "resume")
            throw new ArgumentException("Unknown action.");

        // The marker holds the paused role, and a missing file means nothing is paused. Any
        // content other than "app" or "agent" is rejected.
        string paused = File.Exists(marker) ? File.ReadAllText(marker).Trim() : null;
        if (paused != null && paused != "app" && paused != "agent")
            throw new IOException("Invalid saved session.");

        if (action == "status")
        {
            // A marker takes precedence over the install check. For example, if the marker says
            // "agent" and the agent has been restarted, the result is "restore".
            if (paused != null)
                return hub.RunningRole() != null ? Transition : Paused;
            if (!hub.Installed)
                return Missing;
            return hub.RunningRole() != null ? Running : Stopped;
        }

        // The saved role is started only if it is not already running. If StartClient throws, the
        // marker is not deleted, so a later resume can retry.
        if (action == "resume")
        {
            if (paused == null)
                return Execute("status");
            if (!hub.IsRunning(paused))
                hub.StartClient(paused);
            File.Delete(marker);
            return Running;
        }

        // Pausing while already paused reports the current status instead of stopping again.
        if (paused != null)
            return Execute("status");
        if (!hub.Installed)
            return Missing;
        paused = hub.RunningRole();
        if (paused == null)
            return Stopped;

        // The role is written to a random name in the same directory and then moved into place, so
        // the marker never appears half-written. If the move fails, the finally block removes the
        // staging file.
        Directory.CreateDirectory(Path.GetDirectoryName(marker));
        string staging = Path.Combine(Path.GetDirectoryName(marker), Path.GetRandomFileName());
        try
        {
            File.WriteAllText(staging, paused);
            File.Move(staging, marker);
        }
        finally
        {
            if (File.Exists(staging))
                File.Delete(staging);
        }
        // The marker is written before stopping, so if StopClients throws, status reports
        // "restore" and resume can still relaunch the saved role.
        hub.StopClients();
        return Paused;
    }
}

/// <summary>Native messaging entry point.</summary>
internal static class NativeHost
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private const string Origin = "chrome-extension://eeofpmfdnnjnnjfmachiahcfmobmkfjf/";

    /// <summary>
    /// Loops because a stream read may return fewer bytes than requested. A read of 0 means the
    /// stream closed before the full count arrived.
    /// </summary>
    private static byte[] Read(Stream input, int count)
    {
        byte[] buffer = new byte[count];
        int offset = 0;
        while (offset < count)
        {
            int read = input.Read(buffer, offset, count - offset);
            if (read == 0)
                throw new EndOfStreamException();
            offset += read;
        }
        return buffer;
    }

    public static int Main(string[] args)
    {
        // Native host connections require the exact origin as the first argument.
        if (args.Length == 0 || args[0] != Origin)
            return 1;

        string result, message = "";
        try
        {
            Stream input = Console.OpenStandardInput();
            // The 4-byte prefix is decoded in the machine's byte order. The declared message
            // length must be from 1 to 256 bytes.
            int length = BitConverter.ToInt32(Read(input, 4), 0);
            if (length < 1 || length > 256)
                return 1;

            // The request must have exactly one key, "action". A non-string value becomes null
            // through the as cast, and Execute rejects it as an unknown action.
            var request = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Read(input, length)));
            if (request == null || request.Count != 1 || !request.ContainsKey("action"))
                return 1;

            string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "ZenreTia", "GHubControl");
            // The name includes the user's SID, and the Local namespace is per session, so
            // concurrent host runs for the same user in one session run one at a time.
            using (Mutex gate = new Mutex(false, "Local\\ZenreTia.GHubControl."
                + WindowsIdentity.GetCurrent().User.Value))
            {
                // If the gate is not acquired within 15 s, the TimeoutException is caught below
                // and becomes an error reply.
                try { if (!gate.WaitOne(15000)) throw new TimeoutException("Another G HUB action is still running."); }
                catch (AbandonedMutexException) { }   // A previous owner ended; this pass owns the gate.
                try
                {
                    // Keying the marker by session id lets each Windows session track its own
                    // paused role.
                    string marker = "paused-" + Process.GetCurrentProcess().SessionId + ".txt";
                    result = new HubControl(new WindowsHub(), Path.Combine(saved, marker))
                        .Execute(request["action"] as string);
                }
                finally { gate.ReleaseMutex(); }
            }
        }
        catch (Exception exception)
        {
            // Any exception becomes the "error" state with its message. The earlier returns of 1
            // send no reply at all.
            result = "error";
            message = exception.Message;
        }

        // The reply is framed like the request: a 4-byte length followed by UTF-8 JSON.
        byte[] output = Encoding.UTF8.GetBytes(Json.Serialize(new { state = result, message = message }));
        Stream stdout = Console.OpenStandardOutput();
        stdout.Write(BitConverter.GetBytes(output.Length), 0, 4);
        stdout.Write(output, 0, output.Length);
        stdout.Flush();
        return 0;
    }
}
