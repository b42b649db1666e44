// Stand-in for G HUB and the Windows process calls of WindowsHub (sessions, process handles, WMI),
// which these machines lack: it keeps whether G HUB is installed and which roles are running.
using System.Collections.Generic;
using System.IO;

internal sealed class StubHub : IHub
{
    public readonly HashSet<string> Running = new HashSet<string>();

    public bool Installed { get; set; }

    public string RunningRole()
    {
        // The app role is preferred when both roles are running.
        if (IsRunning("app"))
            return "app";
        return IsRunning("agent") ? "agent" : null;
    }

    public void StopClients()
    {
        Running.Clear();
    }

    public void StartClient(string role)
    {
        if (!Installed)
            throw new FileNotFoundException("The installed G HUB executable is missing.");
        Running.Add(role);
    }

    public bool IsRunning(string role)
    {
        return Running.Contains(role);
    }
}
