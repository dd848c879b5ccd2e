/*
 * Compares the installed files with the feed's calroria entry and opens a window only when
 * something is pending; with nothing pending it exits silently with 0. The prompt gets a callback
 * that installs on a thread-pool thread and maps the updater's outcome and last error to a result.
 * If the form reports RestartNow after closing, Windows restarts at once.
 */
using System.Diagnostics;
using System.Reflection;
using cybeVo.Services;

namespace cybeVo.Tray;

internal static class Program
{
    /// <summary>
    /// Checks the update feed (the first argument, else the built-in one) and, where files are missing,
    /// damaged or newer, shows the update prompt. Returns 1 when the feed cannot be read.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        var updater = new PKIUpdater(AppContext.BaseDirectory);
        var loaded = args.Length > 0
            ? updater.Load("/dalnobex/calroria", args[0])
            : updater.Load("/dalnobex/calroria");
        if (!loaded)
        {
            Console.Error.WriteLine(updater.LastError?.Message ?? "The update feed has no calroria entry.");
            return 1;
        }

        var files = updater.GetPendingFiles();
        if (files.Count == 0)
            return 0;

        var currentVersion = Assembly.GetEntryAssembly()!.GetName().Version!.ToString();
        var version = updater.GetVersion();
        var promptKind = new Version(version) > new Version(currentVersion)
            ? CalroriaUpdatePromptKind.Update
            : CalroriaUpdatePromptKind.Repair;

        Application.EnableVisualStyles();
        using var form = new CalroriaUpdatePromptForm(
            promptKind,
            currentVersion,
            version,
            updater.GetDescription(currentVersion),
            files.Select(file => file.RelativePath).ToList(),
            progress => Task.Run(() => updater.UpdateFiles(files, progress)
                ? new CalroriaUpdateInstallResult(true)
                : new CalroriaUpdateInstallResult(false, updater.LastError?.Message)));
        Application.Run(form);
        if (form.RestartNow)
            Process.Start("shutdown.exe", "/r /t 0");
        return 0;
    }
}
