using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace Bratetor;

/// <summary>
/// Handles "--detect-all-mention &lt;text file&gt;": the exit code says whether the text mentions all
/// members (1), does not (0), or could not be read (2).
/// </summary>
public static class AllMentionDetector
{
    private const string Command = "--detect-all-mention";
    private static readonly Regex AllMention = new(@"(?<!\w)@(?:all|모두)(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool TryRunCommandLine(string[] args)
    {
        if (Run(args) is not { } exitCode) return false;
        Application.Current.Shutdown(exitCode);
        return true;
    }

    /// <summary>
    /// Kept apart from the WPF shutdown so the rule runs without loading WPF; null means the
    /// arguments are not this command and startup goes on.
    /// </summary>
    public static int? Run(string[] args)
    {
        if (args.Length == 0 || !args[0].Equals(Command, StringComparison.OrdinalIgnoreCase)) return null;
        if (args.Length < 2) return 2;
        try
        {
            return ContainsAllMention(File.ReadAllText(args[1], Encoding.UTF8)) ? 1 : 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return 2;
        }
    }

    public static bool ContainsAllMention(string text) => AllMention.IsMatch(text);
}
