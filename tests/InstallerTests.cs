/*
 * Runs Install.exe quietly under Mono with HOME and XDG_DATA_HOME pointed into a fresh temp
 * folder, then inspects the result on disk: the copied package files under the data folder and the
 * per-user registry keys, which Mono keeps as values.xml files. The tests cover install, removal,
 * refusal of an incomplete package and refusal while a pause marker exists; Dispose deletes the
 * whole home.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// The package contents that are compared byte for byte after install; leaving one out gives
    /// the incomplete-package case.
    /// </summary>
    private static readonly string[] Files =
        { "host.json", "GHubHost.exe", "Extension/manifest.json", "Extension/scope.js", "Extension/worker.js", "Extension/content.js" };
    /// <summary>
    /// Registry paths for the two browsers, in the lower case used for the registry folders read by
    /// Key.
    /// </summary>
    private static readonly string[] Browsers = { "google/chrome", "microsoft/edge" };

    // Mono keeps the current user's registry under $HOME/.mono/registry and local app data under
    // $XDG_DATA_HOME, so each test gives the installer a home of its own.
    private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public void Dispose()
    {
        if (Directory.Exists(home))
            Directory.Delete(home, true);
    }

    private string Folder()
    {
        return Path.Combine(home, "data", "ZenreTia", "GHubControl");
    }

    /// <summary>
    /// Standard input is empty; MONO_IOMAP=all lets mixed-case paths resolve on a case-sensitive
    /// file system, and data picks the local app data folder, so a second run can act as if
    /// installed elsewhere.
    /// </summary>
    private int Install(string arguments, string package = null, string data = "data")
    {
        byte[] output;
        return HostTests.Run(Path.Combine(package ?? HostTests.Package, "Install.exe"), "--quiet " + arguments, new byte[0], out output,
            new Dictionary<string, string> { { "HOME", home }, { "XDG_DATA_HOME", Path.Combine(home, data) }, { "MONO_IOMAP", "all" } });
    }

    // Returns the stored values of a browser's host key, or null when the key does not exist.
    private string Key(string browser)
    {
        string values = Path.Combine(home, ".mono/registry/CurrentUser/software", browser,
                                     "nativemessaginghosts/com.zenretia.ghub_control/values.xml");
        return File.Exists(values) ? File.ReadAllText(values) : null;
    }

    [Fact]
    public void InstallCopiesThePackageAndRegistersBothBrowsers()
    {
        Assert.Equal(0, Install(""));
        foreach (string file in Files)
            Assert.Equal(File.ReadAllBytes(Path.Combine(HostTests.Package, file)), File.ReadAllBytes(Path.Combine(Folder(), file)));
        foreach (string browser in Browsers)
            Assert.Contains(">" + Path.Combine(Folder(), "host.json") + "<", Key(browser));
    }

    [Fact]
    public void IncompletePackageIsRefusedBeforeAnyChange()
    {
        string package = Path.Combine(home, "package");
        Directory.CreateDirectory(Path.Combine(package, "Extension"));
        foreach (string file in Files)
            if (file != "Extension/worker.js")
                File.Copy(Path.Combine(HostTests.Package, file), Path.Combine(package, file));
        File.Copy(Path.Combine(HostTests.Package, "Install.exe"), Path.Combine(package, "Install.exe"));
        // worker.js is left out, and exit code 1 must come with no install folder and no registry
        // tree at all.
        Assert.Equal(1, Install("", package));
        Assert.False(Directory.Exists(Folder()));
        Assert.False(Directory.Exists(Path.Combine(home, ".mono")));
    }

    [Fact]
    public void RemoveDeletesOnlyThisHelpersKeysAndFiles()
    {
        Assert.Equal(0, Install(""));
        // The same keys seen from another install folder point elsewhere and stay.
        Assert.Equal(0, Install("--remove", null, "other"));
        foreach (string browser in Browsers)
            Assert.NotNull(Key(browser));

        Assert.Equal(0, Install("--remove"));
        foreach (string browser in Browsers)
            Assert.Null(Key(browser));
        foreach (string file in Files)
            Assert.False(File.Exists(Path.Combine(Folder(), file)));
        // A second removal with nothing installed still exits 0.
        Assert.Equal(0, Install("--remove"));
    }

    [Fact]
    public void RemoveIsRefusedWhileGHubIsPaused()
    {
        Assert.Equal(0, Install(""));
        // A pause marker holding a saved role blocks removal, so keys and files stay in place.
        File.WriteAllText(Path.Combine(Folder(), "paused-1.txt"), "app");
        Assert.Equal(1, Install("--remove"));
        foreach (string browser in Browsers)
            Assert.NotNull(Key(browser));
        Assert.True(File.Exists(Path.Combine(Folder(), "host.json")));
    }
}
