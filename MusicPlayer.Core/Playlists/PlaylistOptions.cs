/*
 * Names the playlist options: the fields and operators of a rule and the SmartSort choices.
 */
namespace MusicPlayer.Core.Playlists;
 
public enum RuleField { Title, Artist, Album, Genre, Folder, Year, Rating, PlayCount, Length, Added, LastPlayed }

public enum RuleOp
{
    Contains, DoesNotContain, Is, IsNot, AtLeast, AtMost, InLastDays, NotInLastDays
}

public enum SmartSort
{
    AlbumOrder, Random, MostPlayed, LeastPlayed, RecentlyAdded, RecentlyPlayed, Title, Artist
}
