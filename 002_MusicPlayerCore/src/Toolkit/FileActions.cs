namespace MusicPlayer.Core.Toolkit;
 
/// <summary>What a file operation does.</summary>
public enum OpKind { Move, Recycle, RecycleFolder }
 
/// <summary>Moves a path to the Recycle Bin.</summary>
public interface IRecycler { void Recycle(string path); }
