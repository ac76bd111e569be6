/*
 * Shows the main window on a normal start; when started with --apply-update and at least three
 * more arguments, it instead acts as an update helper and then shuts down without a window. The
 * helper waits for a given process to exit and copies the new executable over the old one,
 * retrying as needed. It then launches the new copy. Whether or not the copy worked, it schedules
 * a batch script that removes the cleanup directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace DrareVan;

public partial class App : System.Windows.Application
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Arguments are the flag, the source path, the destination path, a process id and an
        // optional cleanup directory; with fewer than four, the normal window opens.
        if (e.Args.Length >= 4 && string.Equals(e.Args[0], "--apply-update", StringComparison.OrdinalIgnoreCase))
        {
            ApplyUpdateAndExit(e.Args);
            Shutdown();
            return;
        }

        var window = new MainWindow();
        window.Show();
    }

    private static void ApplyUpdateAndExit(string[] args)
    {
        var source = args[1];
        var destination = args[2];
        // A non-numeric id becomes 0, which skips the wait.
        var waitPid = int.TryParse(args[3], out var pid) ? pid : 0;
        var cleanupDirectory = args.Length >= 5 ? args[4] : Path.GetDirectoryName(source);

        try
        {
            if (waitPid > 0)
            {
                try
                {
                    // Waits at most 90 seconds so the old file can be overwritten; if the process
                    // is already gone, GetProcessById throws and the wait is skipped.
                    Process.GetProcessById(waitPid).WaitForExit(90_000);
                }
                catch
                {
                }
            }

            Exception? lastError = null;
            // Retries on locks or access errors: 40 attempts 250 ms apart, about 10 seconds in
            // all; other exceptions propagate, though the finally cleanup still runs.
            for (var attempt = 0; attempt < 40; attempt++)
            {
                try
                {
                    File.Copy(source, destination, true);
                    var workingDirectory = Path.GetDirectoryName(destination) ?? Environment.CurrentDirectory;
                    // The launched copy extracts its single-file bundle under this per-user
                    // folder, passed through the environment variable.
                    var cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldeNix", "System", "bundle-cache");
                    Directory.CreateDirectory(cacheDirectory);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = destination,
                        WorkingDirectory = workingDirectory,
                        UseShellExecute = false,
                        CreateNoWindow = false,
                        Environment =
                        {
                            ["DOTNET_BUNDLE_EXTRACT_BASE_DIR"] = cacheDirectory
                        }
                    });
                    return;
                }
                catch (IOException ex)
                {
                    lastError = ex;
                    Thread.Sleep(250);
                }
                catch (UnauthorizedAccessException ex)
                {
                    lastError = ex;
                    Thread.Sleep(250);
                }
            }

            // Reached only after all 40 attempts failed.
            MessageBox.Show($"The update could not be copied to {destination}: {lastError?.Message}", "DrareVan", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(cleanupDirectory))
            {
                TryScheduleCleanup(cleanupDirectory);
            }
        }
    }

    private static void TryScheduleCleanup(string directory)
    {
        try
        {
            var scriptPath = Path.Combine(Path.GetTempPath(), $"SoldeNix-clean-{Guid.NewGuid():N}.cmd");
            // The script waits three seconds, deletes the directory, then deletes itself via %~f0;
            // percent signs are doubled so cmd reads them literally.
            var script = "@echo off\n" +
                         "timeout /t 3 /nobreak >nul\n" +
                         $"rmdir /s /q \"{directory.Replace("%", "%%")}\"\n" +
                         "del \"%~f0\"";
            File.WriteAllText(scriptPath, script);
            Process.Start(new ProcessStartInfo
            {
                FileName = scriptPath,
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch
        {
        }
    }
}
