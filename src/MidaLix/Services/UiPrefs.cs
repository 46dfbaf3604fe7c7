/*
 * Stores two nullable feedback-button coordinates as JSON in the user's application-data folder.
 * The file is read once into a static cache, and each change rewrites the whole file. Read and
 * write errors are swallowed, so a bad file falls back to nulls.
 */
using System;
using System.IO;
using System.Text.Json;

namespace MidaLix.Services;

/// <summary>UI preferences persisted across sessions (feedback button position).</summary>
public static class UiPrefs
{
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selvofen", "ui.json");
    private static Data _data = Load();

    public static double? FeedbackLeft { get => _data.FeedbackLeft; set { _data.FeedbackLeft = value; Save(); } }
    public static double? FeedbackBottom { get => _data.FeedbackBottom; set { _data.FeedbackBottom = value; Save(); } }

    /// <summary>
    /// Sets both values and saves once, instead of writing the file twice through the two property
    /// setters.
    /// </summary>
    public static void SetFeedbackPosition(double left, double bottom)
    {
        _data.FeedbackLeft = left;
        _data.FeedbackBottom = bottom;
        Save();
    }

    private static Data Load()
    {
        // A missing, unreadable or malformed file gives a fresh Data with null values, and so does
        // a file holding the JSON literal null.
        try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new Data(); }
        catch { /* ignore */ }
        return new Data();
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_data));
        }
        catch { /* ignore */ }
    }

    private sealed class Data
    {
        public double? FeedbackLeft { get; set; }
        public double? FeedbackBottom { get; set; }
    }
}
