/*
 * Holds the data that defines a smart playlist: rules that each pair a track property with an
 * operator and a text value, plus a match flag, a sort and a limit.
 *
 * Picks a smart playlist's tracks fresh on each call: Tracks hands the store's current tracks and
 * the current UTC time to Evaluate, which filters them with Matches, sorts by the chosen order and
 * trims to the limit. Matches tests one rule against one track, splitting by field into
 * date-window, numeric and text comparisons. Because now is passed in once, every rule in one
 * evaluation is measured against the same instant.
 */

using MusicPlayer.Core.Library;

namespace MusicPlayer.Core.Playlists;

/// <summary>
/// One line of a smart playlist: a track property, how to compare it, and what to compare against.
/// </summary>
public sealed class SmartRule
{
    public RuleField Field { get; set; }
    public RuleOp Op { get; set; }
    /// <summary>
    /// Every field's comparison value, numeric ones included, is kept as text and starts empty.
    /// </summary>
    public string Value { get; set; } = "";
}

/// <summary>
/// The whole rule set for one smart playlist, with its sort order and limit.
/// </summary>
public sealed class SmartRules
{
    /// <summary>
    /// A new rule set starts with this flag true, no rules, no limit and Sort at its type's
    /// default.
    /// </summary>
    public bool MatchAll { get; set; } = true;
    public List<SmartRule> Rules { get; set; } = [];

    public SmartSort Sort { get; set; }

    /// <summary>Keep only the first N of the sorted list; 0 means no limit.</summary>
    public int Limit { get; set; }
}

/// <summary>A playlist that fills itself: the rules pick the tracks on every visit, so
/// today's favourites say up to date without anyone curating anything.</summary>
public sealed class SmartPlaylist(long id, string name, SmartRules rules) : Playlist(id, name)
{
    /// <summary>
    /// Read again on every call to Tracks, so replacing the rules takes effect on the next visit
    /// with nothing cached.
    /// </summary>
    public SmartRules Rules { get; set; } = rules;

    public override List<Track> Tracks(LibraryStore store)
        => Evaluate(store.Tracks, Rules, DateTime.UtcNow);

    /// <summary>The evaluation itself: every rule has to pass (or any of them, when the list says so).</summary>
    public static List<Track> Evaluate(IEnumerable<Track> tracks, SmartRules rules, DateTime now)
    {
        // An empty rule list lets every track through whatever MatchAll says; otherwise MatchAll
        // needs every rule to pass and its absence needs just one. The filter is lazy and only
        // runs when a sort below materialises it.
        var matched = tracks.Where(t => rules.Rules.Count == 0
            || (rules.MatchAll
                ? rules.Rules.All(r => Matches(t, r, now))
                : rules.Rules.Any(r => Matches(t, r, now))));

        // MostPlayed and LeastPlayed break ties by Display so equal counts keep a steady order,
        // while Random draws a fresh key per track and reshuffles on every evaluation. Any sort
        // value without a case here goes to InAlbumOrder.
        List<Track> sorted = rules.Sort switch
        {
            SmartSort.Random => matched.OrderBy(_ => Random.Shared.Next()).ToList(),
            SmartSort.MostPlayed => matched.OrderByDescending(t => t.PlayCount).ThenBy(t => t.Display).ToList(),
            SmartSort.LeastPlayed => matched.OrderBy(t => t.PlayCount).ThenBy(t => t.Display).ToList(),
            SmartSort.RecentlyAdded => matched.OrderByDescending(t => t.Added).ToList(),
            SmartSort.RecentlyPlayed => matched.OrderByDescending(t => t.LastPlayed ?? DateTime.MinValue).ToList(),
            SmartSort.Title => matched.OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
            SmartSort.Artist => matched.OrderBy(t => t.Artist, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(t => t.Album).ThenBy(t => t.TrackNumber).ToList(),
            _ => InAlbumOrder(matched)
        };

        // A limit of zero or below means no limit; the cut comes after sorting, so a limit of 25
        // under MostPlayed keeps the 25 most played.
        return rules.Limit > 0 ? sorted.Take(rules.Limit).ToList() : sorted;
    }

    public static bool Matches(Track t, SmartRule r, DateTime now)
    {
        switch (r.Field)
        {
            case RuleField.Added or RuleField.LastPlayed:
                var when = r.Field == RuleField.Added ? t.Added : t.LastPlayed;
                // A value that doesn't parse as an invariant-culture number fails the rule for
                // every track, under either operator.
                if (!double.TryParse(r.Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var days)) return false;
                // A track with no date counts as out of range, so InLastDays rejects it and
                // NotInLastDays accepts it. Example: Value "30" and a track added 12 days before
                // now gives 12 <= 30, in range.
                var inRange = when is { } d && (now - d).TotalDays <= days;
                return r.Op switch { RuleOp.InLastDays => inRange, RuleOp.NotInLastDays => !inRange, _ => false };
            case RuleField.Year or RuleField.Rating or RuleField.PlayCount or RuleField.Length:
                // Year becomes null for an untagged track, and a null value fails every operator
                // below, IsNot included; Length reads Seconds.
                var num = r.Field switch
                {
                    RuleField.Year => t.Year is { } y ? (double?)y : null,
                    RuleField.Rating => t.Rating,
                    RuleField.PlayCount => t.PlayCount,
                    _ => t.Seconds
                };
                if (num is null || !double.TryParse(r.Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var n)) return false;
                // Is and IsNot compare doubles exactly, and a text operator such as Contains on a
                // numeric field fails.
                return r.Op switch
                {
                    RuleOp.Is => num == n,
                    RuleOp.IsNot => num != n,
                    RuleOp.AtLeast => num >= n,
                    RuleOp.AtMost => num <= n,
                    _ => false
                };
            default:
                // Any field outside the date and numeric groups that isn't listed here reads the
                // track's folder.
                var s = r.Field switch
                {
                    RuleField.Title => t.Title,
                    RuleField.Artist => t.Artist,
                    RuleField.Album => t.Album,
                    RuleField.Genre => t.Genre,
                    _ => t.Folder
                };
                // Case is ignored under the current culture, so "Rock" and "rock" are equal for Is
                // and Contains.
                var cmp = StringComparison.CurrentCultureIgnoreCase;
                return r.Op switch
                {
                    RuleOp.Contains => s.Contains(r.Value, cmp),
                    RuleOp.DoesNotContain => !s.Contains(r.Value, cmp),
                    RuleOp.Is => s.Equals(r.Value, cmp),
                    RuleOp.IsNot => !s.Equals(r.Value, cmp),
                    _ => false
                };
        }
    }
}
