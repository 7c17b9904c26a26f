using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace TordaTix.UI.ViewModels;

/// <summary>
/// One entry of the language picker. The flag is read from the assets the first time a view asks
/// for it, because an image binds to a bitmap, not to a path.
/// </summary>
public sealed class LanguageOption(
    string code,
    string displayName,
    string flagAssetPath,
    string shortDisplayName)
{
    private Bitmap? _flagImage;

    public string Code { get; } = code;

    public string DisplayName { get; } = displayName;

    public string FlagAssetPath { get; } = flagAssetPath;

    public string ShortDisplayName { get; } = shortDisplayName;

    public Bitmap FlagImage => _flagImage ??= LoadFlagImage();

    private Bitmap LoadFlagImage()
    {
        using var stream = AssetLoader.Open(new Uri(FlagAssetPath));
        return new Bitmap(stream);
    }
}
