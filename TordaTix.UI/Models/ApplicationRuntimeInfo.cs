namespace TordaTix.UI.Models;

/// <summary>
/// What the running program knows about its own build. Default stands for a build with nothing
/// more to tell.
/// </summary>
public sealed record ApplicationRuntimeInfo
{
    public static ApplicationRuntimeInfo Default { get; } = new();
}
