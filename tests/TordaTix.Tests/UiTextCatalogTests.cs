using System.Reflection;
using System.Text.RegularExpressions;
using TordaTix.UI.Localization;
using Xunit;

namespace TordaTix.Tests;

public sealed class UiTextCatalogTests
{
    /// <summary>
    /// A literal passed to Text(...), or a key the view model hands to Text through a variable
    /// (settings feedback and transfer results, tile analysis, any spelled-out severity or log reason).
    /// Keys built as "DiagnosticsSeverity" + severity or "LogReason" + kind are covered only by the
    /// comparison of every table with the Russian key set.
    /// </summary>
    private static readonly Regex KeyUse = new(
        "\\bText\\(\"(\\w+)\"\\)|\"((?:SettingsFeedback|DiagnosticsTileAnalysis|DiagnosticsSeverity|LogReason)\\w+"
        + "|Settings(?:Exported|Imported|TransferFailed))\"");

    private static readonly Regex Placeholder = new("\\{(\\d+)[^}]*\\}");

    [Fact]
    public void EveryLanguageHoldsEveryKeyTheWindowAsksForAndItsFormatsFormat()
    {
        var tables = typeof(UiTextCatalog)
            .GetFields(BindingFlags.NonPublic | BindingFlags.Static)
            .Where(field => field.FieldType == typeof(IReadOnlyDictionary<string, string>))
            .ToDictionary(field => field.Name, field => (IReadOnlyDictionary<string, string>)field.GetValue(null)!);
        var russian = tables["Russian"];

        var sourceFolder = Path.Combine(FindRepositoryRoot(), "TordaTix.UI");
        var usedKeys = Directory.EnumerateFiles(sourceFolder, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => KeyUse.Matches(File.ReadAllText(file)))
            .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value)
            .Distinct()
            .ToArray();
        Assert.Contains("InstructionDialogBody", usedKeys);
        Assert.Contains("SettingsFeedbackWheelRemoved", usedKeys);
        Assert.Empty(usedKeys.Except(russian.Keys));

        Assert.Equal(9, tables.Count);
        foreach (var (name, table) in tables)
        {
            var difference = russian.Keys.Except(table.Keys).Concat(table.Keys.Except(russian.Keys)).ToArray();
            Assert.True(difference.Length == 0, $"{name} differs from Russian in: {string.Join(", ", difference)}");
        }

        // Through the program's own lookup, for every offered language: the same placeholders as
        // the Russian text, and a format that succeeds in that language's culture.
        foreach (var code in UiLanguageCatalog.CreateLanguageOptions().Select(option => option.Code))
        {
            var culture = UiLanguageCatalog.GetCultureInfo(code);
            foreach (var (key, reference) in russian)
            {
                var value = UiTextCatalog.Get(code, key);
                var indexes = PlaceholderIndexes(reference);
                Assert.True(indexes.SequenceEqual(PlaceholderIndexes(value)), $"{code} {key}: \"{value}\"");
                if (indexes.Length > 0)
                {
                    var arguments = Enumerable.Range(1, indexes.Max() + 1).Cast<object>().ToArray();
                    Assert.False(string.IsNullOrWhiteSpace(string.Format(culture, value, arguments)));
                }
            }
        }
    }

    private static int[] PlaceholderIndexes(string text)
        => Placeholder.Matches(text).Select(match => int.Parse(match.Groups[1].Value)).Distinct().Order().ToArray();

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "TordaTix.sln")))
        {
            directory = directory.Parent
                ?? throw new DirectoryNotFoundException("No TordaTix.sln above the test output.");
        }

        return directory.FullName;
    }
}
