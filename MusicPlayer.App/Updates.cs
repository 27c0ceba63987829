/*
 * Fetches a JSON record of the newest release, at most once every seven days unless forced, and
 * turns its change list into readable text. CheckAsync returns the record only when IsNewer finds
 * its version above the running one; WhatsNew keeps the changes above the running version and
 * removes bold markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MusicPlayer.App;

internal static partial class Updates
{
    private const string LatestUrl = "https://updates.example/api/software/latest?tool=semplice";

    /// <summary>Null when up to date, disabled, or the service or network is unavailable.</summary>
    public static async Task<Latest?> CheckAsync(AppSettings settings, bool force = false)
    {
        if (!settings.CheckForUpdates && !force)
            return null;
        // The time is stored only after a successful fetch, so a failed check is tried again on
        // the next call.
        if (!force && settings.LastUpdateCheck is { } last && DateTime.Now - last < TimeSpan.FromDays(7))
            return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Semplice/" + Help.Version);
            var latest = await http.GetFromJsonAsync<Latest>(LatestUrl,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Stored even when nothing is newer, so an up-to-date result also waits seven days.
            settings.LastUpdateCheck = DateTime.Now;
            settings.Save();
            return latest != null && IsNewer(latest.Version, Help.Version) ? latest : null;
        }
        catch (Exception ex)
        {
            // A timeout, HTTP error or bad JSON is logged and treated as no update.
            AppSettings.Log("Update check failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Both strings must parse as Version, so a value like "v2.0" or "2" counts as not newer.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
        => Version.TryParse(candidate, out var a) && Version.TryParse(current, out var b) && a > b;

    /// <summary>Items newer than the running version.</summary>
    public static string WhatsNew(Latest latest) =>
        string.Join("\n\n", latest.Changes
            .Where(c => IsNewer(c.Version, Help.Version))
            .Select(c => $"Version {c.Version} ({c.Date})\n{Bold().Replace(c.Notes, "$1")}"));

    /// <summary>
    /// The lazy match turns "**a** and **b**" into "a and b" instead of matching one long span.
    /// </summary>
    [GeneratedRegex(@"\*\*(.+?)\*\*")]
    private static partial Regex Bold();

    public sealed record Change(string Version, string Date, string Notes);
    public sealed record Latest(string Tool, string Version, string Date, string Page, List<Change> Changes);
}
