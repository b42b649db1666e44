/*
 * Installs or removes a per-user native messaging host for Chrome and Edge. Install checks that
 * every listed file sits beside the executable, copies them into a folder under local app data,
 * then points each browser's registry key at the copied host.json. Remove refuses while any
 * paused-*.txt file exists there, deletes only keys pointing at that host.json, then deletes the
 * copied files. Main picks the mode from flags and returns 0 or 1.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

internal static class Setup
{
	private static readonly string Folder = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"ZenreTia",
		"GHubControl");
	private static readonly string[] Files =
	{
		"host.json",
		"GHubHost.exe",
		"Extension\\manifest.json",
		"Extension\\scope.js",
		"Extension\\worker.js",
		"Extension\\content.js"
	};
	/// <summary>
	/// Each key's default value holds the manifest path for the same host name.
	/// </summary>
	private static readonly string[] Keys =
	{
		"Software\\Google\\Chrome\\NativeMessagingHosts\\com.zenretia.ghub_control",
		"Software\\Microsoft\\Edge\\NativeMessagingHosts\\com.zenretia.ghub_control"
	};
	private static void Install()
	{
		string source = AppDomain.CurrentDomain.BaseDirectory;
		// Refuse a partial extraction before changing the registry.
		foreach (string file in Files)
		{
			if (!File.Exists(Path.Combine(source, file)))
			{
				throw new IOException("Extract the complete ZIP before running Install.exe.");
			}
		}

		Directory.CreateDirectory(Path.Combine(Folder, "Extension"));
		foreach (string file in Files)
		{
			string from = Path.Combine(source, file);
			string to = Path.Combine(Folder, file);
			// Skips copying when the installer already runs from the install folder, where source
			// and destination are the same file.
			if (!String.Equals(from, to, StringComparison.OrdinalIgnoreCase))
			{
				File.Copy(from, to, true);
			}
		}
		foreach (string key in Keys)
		{
			using (RegistryKey registry = Registry.CurrentUser.CreateSubKey(key))
			{
				registry.SetValue("", Path.Combine(Folder, "host.json"));
			}
		}
	}
	private static void Remove()
	{
		if (Directory.Exists(Folder) && Directory.GetFiles(Folder, "paused-*.txt").Length > 0)
		{
			throw new IOException("Resume G HUB from the test before removing the helper.");
		}
		foreach (string key in Keys)
		{
			bool ours = false;
			using (RegistryKey registry = Registry.CurrentUser.OpenSubKey(key))
			{
				// A key pointing anywhere else counts as not ours and is left in place.
				ours = registry != null && String.Equals(
					registry.GetValue("") as string,
					Path.Combine(Folder, "host.json"),
					StringComparison.OrdinalIgnoreCase);
			}
			if (ours)
			{
				// Passing false means a key that is already gone raises no exception.
				Registry.CurrentUser.DeleteSubKey(key, false);
			}
		}
		foreach (string file in Files)
		{
			string path = Path.Combine(Folder, file);
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
	}
	[STAThread]
	public static int Main(string[] args)
	{
		// Flags must match exactly; any other argument is ignored and install is the default.
		bool quiet = args.Contains("--quiet");
		bool remove = args.Contains("--remove");
		try
		{
			if (remove)
			{
				Remove();
			}
			else
			{
				Install();
			}
			if (!quiet)
			{
				System.Windows.Forms.MessageBox.Show(
					remove
						? "Windows helper removed. Remove the browser extension from your extensions page."
						: "Windows helper installed.\n\nIn Chrome or Edge, open Extensions, enable Developer mode and choose Load unpacked. Select this folder:\n\n" + Path.Combine(Folder, "Extension") + "\n\nReload the Logitech test. To use the local HTML file, also enable Allow access to file URLs in the extension details.",
					"ZenreTia G HUB Control");
			}
			return 0;
		}
		catch (Exception failure)
		{
			if (!quiet)
			{
				System.Windows.Forms.MessageBox.Show(
					failure.Message,
					"ZenreTia G HUB Control",
					System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error);
			}
			// Any exception, including the refusals above, yields exit code 1.
			return 1;
		}
	}
}
