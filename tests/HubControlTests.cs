/*
 * Drives HubControl through its status, pause and resume actions against a StubHub whose installed
 * flag and set of running roles the tests change directly. The pause marker path lies in a fresh
 * random temp folder that is never created here, so a pause must create it; Dispose removes the
 * folder afterwards.
 */
using System;
using System.IO;
using Xunit;

public sealed class HubControlTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string marker;
    private readonly StubHub hub = new StubHub { Installed = true };
    private readonly HubControl control;

    public HubControlTests()
    {
        marker = Path.Combine(folder, "paused-1.txt");
        control = new HubControl(hub, marker);
    }

    public void Dispose()
    {
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }

    [Fact]
    public void StatusReportsMissingStoppedAndRunning()
    {
        Assert.Equal("stopped", control.Execute("status"));
        hub.Running.Add("agent");
        Assert.Equal("running", control.Execute("status"));
        hub.Installed = false;
        Assert.Equal("missing", control.Execute("status"));
        // A missing install is reported even though a role is still running.
        Assert.Equal("missing", control.Execute("pause"));
    }

    [Fact]
    public void PauseSavesTheRunningRoleAndStopsGHub()
    {
        // With nothing running there is nothing to pause, and the answer is stopped.
        Assert.Equal("stopped", control.Execute("pause"));
        hub.Running.Add("agent");
        Assert.Equal("paused", control.Execute("pause"));
        Assert.Equal("agent", File.ReadAllText(marker));
        Assert.Empty(hub.Running);
        Assert.Equal("paused", control.Execute("status"));

        // G HUB started again by hand while paused: status and a second pause report the
        // transition and keep the saved role.
        hub.Running.Add("app");
        Assert.Equal("restore", control.Execute("status"));
        Assert.Equal("restore", control.Execute("pause"));
        Assert.Equal("agent", File.ReadAllText(marker));
    }

    [Fact]
    public void ResumeStartsTheSavedRoleAndDeletesTheMarker()
    {
        Assert.Equal("stopped", control.Execute("resume"));
        hub.Running.Add("agent");
        control.Execute("pause");
        // The role comes from the marker: agent was saved, so app stays stopped.
        Assert.Equal("running", control.Execute("resume"));
        Assert.True(hub.IsRunning("agent"));
        Assert.False(hub.IsRunning("app"));
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public void FailedStartKeepsTheMarkerForARetry()
    {
        hub.Running.Add("app");
        control.Execute("pause");
        hub.Installed = false;
        // The start fails because the stub is uninstalled, and the marker must survive so the
        // later resume can still read app from it.
        Assert.Throws<FileNotFoundException>(() => control.Execute("resume"));
        Assert.Equal("app", File.ReadAllText(marker));
        hub.Installed = true;
        Assert.Equal("running", control.Execute("resume"));
    }

    [Fact]
    public void UnknownActionAndForeignMarkerAreRefused()
    {
        Assert.Throws<ArgumentException>(() => control.Execute("restart"));
        Assert.Throws<ArgumentException>(() => control.Execute(null));
        Directory.CreateDirectory(folder);
        // A marker naming a role other than agent or app is rejected with IOException rather than
        // acted on.
        File.WriteAllText(marker, "lghub");
        Assert.Throws<IOException>(() => control.Execute("status"));
        Assert.Throws<IOException>(() => control.Execute("resume"));
    }
}
