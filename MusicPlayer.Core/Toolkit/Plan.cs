/*
 * What a toolkit page proposes before anything on disk changes: groups of file operations, each
 * with a title and detail the user reads and a tick that decides whether it runs.
 */
namespace MusicPlayer.Core.Toolkit;

/// <summary>One file operation. TrackId is the library entry the file belongs to; KeepId, or
/// Keepers for a whole folder, names the track that stands in for it once it is gone.</summary>
public sealed record FileOp(OpKind Kind, string From, string? To, long? TrackId = null, long? KeepId = null,
    Dictionary<long, long>? Keepers = null);

public sealed class PlanGroup(string title, string detail, List<FileOp> ops)
{
    public string Title { get; } = title;
    public string Detail { get; } = detail;
    public List<FileOp> Ops { get; } = ops;
    public bool Selected { get; set; } = true;
    /// <summary>What the group's files (a whole folder for RecycleFolder) take on disk.</summary>
    public long Bytes { get; } = ops.Sum(o => o.Kind == OpKind.RecycleFolder && Directory.Exists(o.From)
        ? Directory.EnumerateFiles(o.From, "*", SearchOption.AllDirectories).Sum(FileOps.Size) : FileOps.Size(o.From));
}

public sealed class Plan
{
    public List<PlanGroup> Groups { get; } = [];
    public List<string> Notes { get; } = [];
    public IEnumerable<FileOp> SelectedOps => Groups.Where(g => g.Selected).SelectMany(g => g.Ops);
}
