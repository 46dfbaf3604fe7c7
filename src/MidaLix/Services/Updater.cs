using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using MidaLix.Views;
using Velopack;

namespace MidaLix.Services;

/// <summary>Velopack auto-update against the release feed.</summary>
public static class Updater
{
    private const string FeedUrl = "https://api.updates.example/updates";

    /// <summary>The running version (entry assembly's file version, else its assembly version).</summary>
    public static string CurrentVersion
    {
        get
        {
            try
            {
                var loc = Assembly.GetEntryAssembly()?.Location;
                if (!string.IsNullOrEmpty(loc))
                {
                    var fv = FileVersionInfo.GetVersionInfo(loc);
                    // Falls back to the assembly version when the file version is 0.0.0 or the
                    // path is empty, as in single-file publishing.
                    if (fv.FileMajorPart + fv.FileMinorPart + fv.FileBuildPart > 0)
                        return $"{fv.FileMajorPart}.{fv.FileMinorPart}.{fv.FileBuildPart}";
                }
                var av = Assembly.GetEntryAssembly()?.GetName().Version;
                return av is null ? "1.0.0" : $"{av.Major}.{av.Minor}.{av.Build}";
            }
            catch { return "1.0.0"; }
        }
    }

    /// <summary>Release notes embedded as RELEASE_NOTES.md.</summary>
    public static string? ReleaseNotes
    {
        get
        {
            try
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RELEASE_NOTES.md");
                if (stream is null) return null;
                using var reader = new StreamReader(stream);
                var text = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
            catch { return null; }
        }
    }

    /// <summary>Silent unless an update exists; then shows the update dialog, downloads and restarts.</summary>
    public static async Task CheckAsync(Window owner)
    {
        try
        {
            var mgr = new UpdateManager(FeedUrl);
            // An app not installed through Velopack has nothing to update, so the check stops
            // here.
            if (!mgr.IsInstalled) return;
            var info = await mgr.CheckForUpdatesAsync();
            if (info is null) return;

            var ver = info.TargetFullRelease.Version.ToString();
            // Reading the notes is guarded on its own, so a failure there cannot cancel the
            // update.
            string? notes = null; try { notes = info.TargetFullRelease.NotesMarkdown; } catch { }

            // The dialog's answer is not read, so the download goes ahead whatever the user picks.
            await new UpdateDialog(ver, notes, true).ShowDialog<bool>(owner);

            var loading = new LoadingDialog("جارٍ تحديث إتقان", "يتم تنزيل التحديث…", true);
            loading.Show(owner);
            try
            {
                // The progress callback may arrive off the UI thread, so overlay updates are
                // posted to the dispatcher.
                await mgr.DownloadUpdatesAsync(info, p => Dispatcher.UIThread.Post(() =>
                {
                    loading.SetProgress(p, 100);
                    loading.SetMessage("يتم تنزيل التحديث…");
                }));
            }
            finally { loading.Close(); }  // always tear down the download overlay

            // Applies the update and restarts — the app closes and reopens.
            mgr.ApplyUpdatesAndRestart(info);
        }
        catch { /* never block on a feed failure */ }
    }
}
