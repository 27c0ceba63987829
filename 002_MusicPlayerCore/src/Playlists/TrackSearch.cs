/*
 * Names the playlist options: the fields and operators of a rule, the SmartSort choices, and the
 * orders for arranging a list.
 */
namespace MusicPlayer.Core.Playlists;
 
public enum RuleField { Title, Artist, Album, Genre, Folder, Year, Rating, PlayCount, Seconds, Added, LastPlayed }

public enum RuleOp
{
    Contains, DoesNotContain, Is, IsNot, AtLeast, AtMost, InLastDays, NotInLastDays
}

public enum SmartSort
{
    AlbumOrder, Random, MostPlayed, LeastPlayed, RecentlyAdded, RecentlyPlayed, Title, Artist
}

public enum ListOrder
{
    AsIs, Artist, Album, Year, Title, RecentlyAdded, MostPlayed, Longest, Mixed, Mine, TempoFlow, TempoRising
}
