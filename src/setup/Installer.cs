/*
 * Installs the embedded zip archive into a per-version folder under an install root, then may
 * write a shell shortcut, and finally writes a version marker. Main parses the switches and
 * extracts the archive into a uniquely named staging folder. If that version's folder already
 * exists, the staged files must match it by content and the staging copy is deleted; otherwise the
 * staging folder is moved into place. Hash supplies the content check. The exit code is 0 when
 * installed, 1 on failure and 2 when the prompt is cancelled.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class Installer
{
    private const string Version = "0.3.0-preview.18";

    /// <summary>
    /// Returns the SHA-256 digest as hyphen-separated hex pairs, so two files match when their
    /// strings are equal.
    /// </summary>
    private static string Hash(string path)
    {
        using (SHA256 hash = SHA256.Create())
        using (FileStream file = File.OpenRead(path))
            return BitConverter.ToString(hash.ComputeHash(file));
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // These switches let System.IO on .NET Framework accept paths longer than 260 characters,
        // which the nested version paths below may reach.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        bool quiet = Array.IndexOf(args, "--quiet") >= 0;
        string target = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "LeoHook");
        bool selectedTarget = false;
        string shortcut = null;
        // A later switch overrides an earlier one; 11 and 9 are the lengths of "--shortcut=" and
        // "--target=". The shortcut path is resolved against the current directory, while the
        // target is checked inside the try so that a relative value is reported as an error.
        foreach (string argument in args)
            if (argument.StartsWith("--shortcut="))
                shortcut = Path.GetFullPath(argument.Substring(11));
        foreach (string argument in args)
            if (argument.StartsWith("--target="))
            {
                target = argument.Substring(9);
                selectedTarget = true;
            }
        try
        {
            if (!Path.IsPathRooted(target))
                throw new Exception("Installation path must be absolute.");
            target = Path.GetFullPath(target);
            if (!quiet &&
                MessageBox.Show(
                    "Install LeoHook " + Version + "?\n\n" + target +
                    "\n\nYour settings are stored separately and will be preserved.",
                    "LeoHook Setup",
                    MessageBoxButtons.OKCancel) != DialogResult.OK)
                return 2;

            string versions = Path.Combine(target, "versions");
            Directory.CreateDirectory(versions);
            string staging = Path.Combine(versions, ".install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            using (Stream payload = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("payload.zip"))
            using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // The length is measured at the final version folder rather than staging, and
                    // the limit applies only to .dll and .pyd entries.
                    string permanent = Path.Combine(target, "versions", Version, entry.FullName);
                    if (permanent.Length >= 260 && (
                        permanent.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                        permanent.EndsWith(".pyd", StringComparison.OrdinalIgnoreCase)))
                        throw new Exception(
                            "Choose a shorter installation folder. Qt requires library paths shorter than 260 characters.");
                    // Normalizing collapses ".." segments, so an entry such as "../x" resolves
                    // outside staging and is rejected. The appended separator stops a sibling
                    // folder whose name only begins with the staging name from passing.
                    string path = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                    if (!path.StartsWith(
                        staging + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Invalid package path.");
                    // A zip entry whose name ends in "/" is a directory and has no content to
                    // extract.
                    if (entry.FullName.EndsWith("/"))
                        Directory.CreateDirectory(path);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        entry.ExtractToFile(path);
                    }
                }
            if (!File.Exists(Path.Combine(staging, "LeoHook.exe")))
                throw new Exception("Application missing from package.");
            string current = Path.Combine(versions, Version);
            // An existing folder for this version is kept only if every staged file is there with
            // the same hash; any difference throws.
            if (Directory.Exists(current))
            {
                foreach (string staged in Directory.GetFiles(
                    staging,
                    "*",
                    SearchOption.AllDirectories))
                {
                    string installed = Path.Combine(current, staged.Substring(staging.Length + 1));
                    if (!File.Exists(installed) || Hash(installed) != Hash(staged))
                        throw new Exception("This version has different files. Choose a new installation folder.");
                }
                Directory.Delete(staging, true);
            }
            else
                Directory.Move(staging, current);

            // A shortcut is written unless --target= was given without --shortcut=. With the
            // default target it goes in the Start menu programs folder, and --shortcut= sets its
            // path.
            if (!(selectedTarget && shortcut == null))
            {
                string link = shortcut ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    "LeoHook.lnk");
                // The shell object is driven by late binding through its ProgID, so no interop
                // types are needed.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(shellType);
                object item = shellType.InvokeMember(
                    "CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
                Type itemType = item.GetType();
                itemType.InvokeMember(
                    "TargetPath", BindingFlags.SetProperty, null, item,
                    new object[] { Path.Combine(current, "LeoHook.exe") });
                itemType.InvokeMember(
                    "WorkingDirectory", BindingFlags.SetProperty, null, item, new object[] { current });
                itemType.InvokeMember("Description", BindingFlags.SetProperty, null, item, new object[] { "LeoHook" });
                itemType.InvokeMember("Save", BindingFlags.InvokeMethod, null, item, null);
            }
            // This marker is written after the files and any shortcut are in place.
            File.WriteAllText(Path.Combine(target, "installed-version.txt"), Version);
            if (!quiet)
                MessageBox.Show(
                    "Installed. Open LeoHook from the Start menu.\n\nExisting running versions are not stopped.",
                    "LeoHook Setup");
            return 0;
        }
        catch (Exception error)
        {
            // Logging is best effort; if it fails, that failure is swallowed so the original
            // message still reaches the dialog or stderr.
            try
            {
                Directory.CreateDirectory(target);
                File.WriteAllText(Path.Combine(target, "install-error.log"), error.ToString());
            }
            catch { }
            if (!quiet)
                MessageBox.Show(error.Message, "LeoHook Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
                Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
