namespace MusicPlayer.Core.Toolkit;
 
/// <summary>What a file operation does.</summary>
public enum OpKind { Move, Recycle, RecycleFolder }
 
/// <summary>Moves a path to the Recycle Bin.</summary>
public interface IRecycler { void Recycle(string path); }

/// <summary>The system's own bin: the Recycle Bin on Windows, elsewhere the freedesktop Trash
/// ($XDG_DATA_HOME/Trash, with an info file that lets a file manager restore it).</summary>
public sealed class SystemRecycler : IRecycler
{
    public void Recycle(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            if (Directory.Exists(path))
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            else
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            return;
        }
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x
            ? x : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        var trash = Path.Combine(data, "Trash");
        Directory.CreateDirectory(Path.Combine(trash, "info"));
        var target = FileOps.FreeName(Path.Combine(trash, "files", Path.GetFileName(path.TrimEnd('/'))));
        Directory.CreateDirectory(Path.Combine(trash, "files"));
        File.WriteAllText(Path.Combine(trash, "info", Path.GetFileName(target) + ".trashinfo"),
            $"[Trash Info]\nPath={Uri.EscapeDataString(Path.GetFullPath(path)).Replace("%2F", "/")}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
        HoldingRecycler.MoveTo(path, target);
    }
}

/// <summary>Keeps what is recycled in a folder of its own instead of the system's bin.</summary>
public sealed class HoldingRecycler(string folder) : IRecycler
{
    public void Recycle(string path)
    {
        Directory.CreateDirectory(folder);
        MoveTo(path, FileOps.FreeName(Path.Combine(folder, Path.GetFileName(path.TrimEnd('/', '\\')))));
    }

    internal static void MoveTo(string path, string target)
    {
        if (Directory.Exists(path)) Directory.Move(path, target);
        else File.Move(path, target);
    }
}
