/*
 * Holds the data that defines a smart playlist: rules that each pair a track property with an
 * operator and a text value, plus a match flag, a sort and a limit. Only settings live here;
 * nothing in this code compares a rule against a track.
 */
using MusicPlayer.Core.Library;

namespace MusicPlayer.Core.Playlists;

/// <summary>What a smart playlist compares a track's property against.</summary>
public enum RuleField
{
    Artist,
    AlbumArtist,
    Album,
    Title,
    Year,

    /// <summary>The folder the file is in — so a list of “everything in Deep/” is a rule, not a thing
    /// you curate by hand.</summary>
    Folder,

    AddedDays,

    /// <summary>How often you have played it — zero means you never have.</summary>
    PlayCount,

    Bpm,
    Key,
    Genre,

    /// <summary>Whole-file loudness in LUFS.</summary>
    Lufs
}

public enum RuleOp
{
    Contains,
    Is,
    Before,
    After,
    GreaterThan,
    LessThan,
    Between
}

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
