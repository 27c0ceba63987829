/*
 * Tidies what the tags and file names give: a title and track number from a file name such as
 * "03 - Song.mp3", and a genre without an ID3 number reference such as "(17)Rock".
 */
using System.Text.RegularExpressions;

namespace MusicPlayer.Core.Library;

public static partial class TagCleanup
{
    [GeneratedRegex(@"^(\d{1,3})[\s._-]+(.+)$")]
    private static partial Regex NumberedName();

    [GeneratedRegex(@"^\(\d+\)\s*")]
    private static partial Regex GenreNumber();

    /// <summary>"03 - Song.mp3" gives (3, "Song"); a name without a leading number keeps it all.</summary>
    public static (int? number, string title) FromFileName(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path).Trim();
        var m = NumberedName().Match(name);
        return m.Success ? (int.Parse(m.Groups[1].Value), m.Groups[2].Value.Trim()) : (null, name);
    }

    public static string Genre(string genre) => GenreNumber().Replace(genre, "").Trim();
}
