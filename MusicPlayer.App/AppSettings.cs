/*
 * Keeps the player's preferences as one JSON object in a data folder and appends timestamped lines
 * to a log file beside it. The folder comes from MUSICPLAYER_DATA when that variable is set and
 * non-empty, otherwise a Semplice folder under the user's application data. Load falls back to
 * defaults and Save and Log catch their own errors, so callers never see file failures.
 * MoveOldData has to run before anything creates the folder, because once the target exists it
 * moves nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MusicPlayer.Core;
using MusicPlayer.Core.Audio;
using MusicPlayer.Core.Playlists;

namespace MusicPlayer.App;

internal sealed class AppSettings
{
    /// <summary>
    /// The property pattern matches only a string of length one or more, so an empty variable
    /// counts as unset.
    /// </summary>
    public static string Folder { get; } = Environment.GetEnvironmentVariable("MUSICPLAYER_DATA") is { Length: > 0 } custom ? custom
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Semplice");
    public static void MoveOldData()
    {
        try
        {
            // With a custom folder in use nothing is moved into it.
            if (Environment.GetEnvironmentVariable("MUSICPLAYER_DATA") is { Length: > 0 }) return;
            var old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MusicPlayer");
            // An existing target is left alone so its settings are not overwritten; a move that
            // fails, such as across volumes, ends up as a log line.
            if (Directory.Exists(old) && !Directory.Exists(Folder)) Directory.Move(old, Folder);
        }
        catch (Exception ex) { Log("Couldn't move the old MusicPlayer data folder: " + ex.Message); }
    }

    private static string File => Path.Combine(Folder, "settings.json");

    public PlayOrder Order { get; set; }
    public bool Repeat { get; set; }
    /// <summary>
    /// System.Text.Json builds from the parameterless constructor, so these initial values fill in
    /// any key the file leaves out.
    /// </summary>
    public float Volume { get; set; } = 0.8f;
    public FadeSettings Fades { get; set; } = new();
    public Dictionary<string, ListOrder> ListOrders { get; set; } = new();
    public Dictionary<string, List<long>> MyOrders { get; set; } = new();
    public bool CheckForUpdates { get; set; } = true;
    public string Theme { get; set; } = "System";
    public DateTime? LastUpdateCheck { get; set; }
    public bool IncludeSubfolders { get; set; } = true;
    public bool AlbumView { get; set; } = true;
    public bool SongPopup { get; set; } = true;
    public string? OrganisePattern { get; set; }
    public int? MiniX { get; set; }
    public int? MiniY { get; set; }

    public static AppSettings Load()
    {
        // A missing file, invalid JSON or a literal null all give defaults, and none of these is
        // logged.
        try { return JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(File)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        try
        {
            // The folder may not exist yet on first run, and WriteAllText does not create it.
            Directory.CreateDirectory(Folder);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log("Settings not saved: " + ex.Message); }
    }

    // Anything unexpected lands here, since these builds have no console.
    public static void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Local time, day first, one entry per line.
            System.IO.File.AppendAllText(Path.Combine(Folder, "log.txt"), $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch { }
    }
}
