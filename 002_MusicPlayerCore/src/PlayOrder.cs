/*
 * Names the three play orders: in order, shuffled tracks, or shuffled albums.
 */
namespace MusicPlayer.Core;

public enum PlayOrder { InOrder, Shuffle, ShuffleAlbums }
