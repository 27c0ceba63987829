/*
 * Filters and ranks tracks against a typed query. Parse turns the query into folded terms, each of
 * which may be excluded, tied to one field, or hold a year range. Search scores every track
 * against every term through Score, which weighs Match results per field. It keeps a track only
 * when each plain term matches and no excluded term does. Fold is applied to both query text and
 * track values, so comparisons ignore case and accents.
 */
using System.Globalization;
using System.Text;

namespace MusicPlayer.Core.Library;

/// <summary>
/// A small query language: bare words across the chosen fields,
/// <c>"double quotes"</c> for phrases, <c>-term</c> to exclude, and <c>title:</c>, <c>artist:</c>,
/// <c>album:</c>, <c>genre:</c>, <c>folder:</c>, or <c>year:</c> — where <c>year:</c>
/// also reads <c>year:1970-1979</c> as a range. Diacritics and case fold away,
/// all terms are ANDed, and the best matches run first.
/// </summary>
public static class LibrarySearch
{
    /// <summary>
    /// Text is already folded. YearFrom and YearTo are set together, and only for a year: term
    /// whose text starts with a number; for a single year both hold that year.
    /// </summary>
    private sealed record Term(string Text, Field Field, bool Exclude, int? YearFrom = null, int? YearTo = null);
    private enum Field { Any, Title, Artist, Album, Genre, Folder, Year }

    public static List<Track> Search(IEnumerable<Track> tracks, string query, int limit = 5000)
    {
        var terms = Parse(query);
        // A query with no usable terms returns an empty list rather than the whole library.
        if (terms.Count == 0) return new List<Track>();

        var hits = new List<(Track Track, int Score)>();
        foreach (var t in tracks)
        {
            int score = 0;
            bool ok = true;
            foreach (var term in terms)
            {
                int s = Score(t, term);
                bool matched = s > 0;
                // An included term must score above zero and an excluded one must score zero, so
                // excluded terms add nothing to the score.
                if (term.Exclude == matched) { ok = false; break; }
                score += s;
            }
            if (ok) hits.Add((t, score));
        }
        // Scores are grouped by tens, so 24 (album start match, 3×8) and 20 (title word, 2×10)
        // both become 2 and fall through to artist. Tracks without a number sort after numbered
        // ones.
        return hits
            .OrderByDescending(x => x.Score / 10)
            .ThenBy(x => x.Track.Artist, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Track.Folder, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Track.TrackNumber ?? int.MaxValue)
            .ThenBy(x => Path.GetFileName(x.Track.Path), StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .Select(x => x.Track)
            .ToList();
    }

    private static List<Term> Parse(string query)
    {
        var terms = new List<Term>();
        int i = 0;
        while (i < query.Length)
        {
            while (i < query.Length && char.IsWhiteSpace(query[i])) i++;
            if (i >= query.Length) break;

            bool exclude = false;
            // A dash counts as exclusion only when a character follows it directly, so a lone "-"
            // is kept as a word.
            if (query[i] == '-' && i + 1 < query.Length && !char.IsWhiteSpace(query[i + 1]))
            {
                exclude = true;
                i++;
            }

            var field = Field.Any;
            int colon = query.IndexOf(':', i);
            // The colon must come before the end of this word, so in "love title:x" it belongs to
            // the second word. An unknown prefix, a number such as the 3 of "3:45", or Any, leaves
            // the colon in the searched text.
            int space = IndexOfSpaceOutsideQuotes(query, i);
            if (colon > i && (space < 0 || colon < space) && char.IsLetter(query[i])
                && Enum.TryParse(query[i..colon], true, out Field f) && f != Field.Any)
            {
                field = f;
                i = colon + 1;
            }

            string text;
            if (i < query.Length && query[i] == '"')
            {
                int end = query.IndexOf('"', i + 1);
                // An unclosed quote runs to the end of the query.
                if (end < 0) end = query.Length;
                text = query[(i + 1)..end];
                i = Math.Min(query.Length, end + 1);
            }
            else
            {
                int end = i;
                while (end < query.Length && !char.IsWhiteSpace(query[end])) end++;
                text = query[i..end];
                i = end;
            }

            text = Fold(text.Trim());
            // Empty pieces, such as those from a bare "title:" or an empty pair of quotes, are
            // dropped.
            if (text.Length == 0) continue;
            if (field == Field.Year)
            {
                // year:1970-1979 gives 1970 to 1979, while year:1975 or an unreadable upper bound
                // gives 1975 to 1975. A non-numeric start becomes a plain text term.
                var parts = text.Split('-', 2);
                if (int.TryParse(parts[0], out int from))
                {
                    int to = parts.Length == 2 && int.TryParse(parts[1], out int t) ? t : from;
                    terms.Add(new Term(text, field, exclude, from, to));
                    continue;
                }
            }
            terms.Add(new Term(text, field, exclude));
        }
        return terms;
    }

    private static int IndexOfSpaceOutsideQuotes(string s, int from)
    {
        bool quoted = false;
        for (int i = from; i < s.Length; i++)
        {
            if (s[i] == '"') quoted = !quoted;
            else if (!quoted && char.IsWhiteSpace(s[i])) return i;
        }
        return -1;
    }

    private static int Score(Track t, Term term)
    {
        if (term.Field == Field.Year)
        {
            if (term.YearFrom is { } from && term.YearTo is { } to)
                return t.Year is { } y && y >= from && y <= to ? 30 : 0;
            return t.Year is { } single && single.ToString(CultureInfo.InvariantCulture).Contains(term.Text) ? 30 : 0;
        }

        // Keeps the best single field rather than a sum. Match gives 1 to 3, times the field
        // weight, so a folder hit peaks at 6 and a title hit at 30.
        int best = 0;
        void Try(Field f, string value, int weight)
        {
            if (term.Field != Field.Any && term.Field != f) return;
            int m = Match(Fold(value), term.Text);
            if (m > 0) best = Math.Max(best, m * weight);
        }

        Try(Field.Title, t.Title, 10);
        Try(Field.Artist, t.Artist, 10);
        Try(Field.Album, t.Album, 8);
        Try(Field.Genre, t.Genre, 6);
        // A bare word equal to the whole year scores the top value of 30.
        if ((term.Field == Field.Any || term.Field == Field.Year) && t.Year is { } y2
            && y2.ToString(CultureInfo.InvariantCulture) == term.Text)
            best = Math.Max(best, 30);
        Try(Field.Folder, t.Folder, 2);
        return best;
    }

    private static int Match(string value, string text)
    {
        // Only the first occurrence is ranked, so a later whole-word hit in the same value is not
        // seen.
        int at = value.IndexOf(text, StringComparison.Ordinal);
        if (at < 0) return 0;
        bool wordStart = at == 0 || !char.IsLetterOrDigit(value[at - 1]);
        int end = at + text.Length;
        bool wordEnd = end >= value.Length || !char.IsLetterOrDigit(value[end]);
        // A whole word at the start scores 3, any word start 2, and mid-word 1: "love" scores 3 in
        // "love me do", 2 in "lovely" and 1 in "glove".
        if (at == 0 && wordEnd) return 3;
        if (wordStart && wordEnd) return 2;
        return wordStart ? 2 : 1;
    }

    /// <summary>Lower-cases, decomposes, and strips combining marks.</summary>
    public static string Fold(string s)
    {
        if (s.Length == 0) return s;
        // FormD splits "é" into "e" plus a combining accent, which the loop then drops, so "Café"
        // folds to "cafe".
        string d = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (char c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }
}
