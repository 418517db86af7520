/*
 * Suggests the next revision file name for a path. The name without its extension is tested
 * against three patterns in a fixed order: year-letter codes, then rev letters, then version
 * numbers. The first match wins, and its letter or number is bumped while the prefix and suffix
 * are kept. A name that matches none gets _Rev_B appended. The directory and extension carry over,
 * with .qce used when there is no extension.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace MileTo;

public sealed record RevisionSuggestion(
    string CurrentRevisionCode,
    string NextRevisionCode,
    string NextSuggestedFileName,
    string NextSuggestedFilePath,
    string NextSuggestedProjectCode);

public static class RevisionNamingHelper
{
    /// <summary>
    /// Matches letters, then digits, then one letter, then 2 to 4 digits ending at a word boundary;
    /// PEL19D26 splits into PEL19, D and 26.
    /// </summary>
    private static readonly Regex PelYearRegex = new Regex(
        "^(?<prefix>.*?\\b[A-Za-z]+\\d+)(?<letter>[A-Za-z])(?<suffix>\\d{2,4}\\b.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Needs rev or revisión in any case, at the start or after a separator, then one letter
    /// followed by a separator or the end; Proyecto_Rev_A splits into Proyecto_Rev_, A and an empty
    /// suffix.
    /// </summary>
    private static readonly Regex RevLetterRegex = new Regex(
        "(?i)(?<prefix>.*?(?:^|[\\s._\\-\\[(])(?:rev|revisi[oó]n)[._ -]*)(?<letter>[A-Za-z])(?<suffix>[\\s._\\-\\]\\)].*|$)",
        RegexOptions.Compiled);

    /// <summary>
    /// Same shape with v or versión and a digit run; Project_v1 splits into Project_v, 1 and an
    /// empty suffix.
    /// </summary>
    private static readonly Regex VersionNumRegex = new Regex(
        "(?i)(?<prefix>.*?(?:^|[\\s._\\-\\[(])(?:v|versi[oó]n)[._ -]*)(?<num>\\d+)(?<suffix>[\\s._\\-\\]\\)].*|$)",
        RegexOptions.Compiled);

    public static RevisionSuggestion SuggestNextRevision(string currentPathOrName)
    {
        if (string.IsNullOrWhiteSpace(currentPathOrName))
        {
            return new RevisionSuggestion("Rev A", "Rev B", "Proyecto_Rev_B.qce", "Proyecto_Rev_B.qce", "Rev B");
        }

        // A bare name or a root path leaves directory empty, so the suggested path is just the
        // file name.
        var directory = Path.GetDirectoryName(currentPathOrName) ?? string.Empty;
        var fileName = Path.GetFileName(currentPathOrName);
        var ext = Path.GetExtension(fileName);
        if (string.IsNullOrWhiteSpace(ext)) ext = ".qce";
        var core = Path.GetFileNameWithoutExtension(fileName);

        // 1. Try PEL year-letter: PEL19D26 -> PEL19E26
        var m1 = PelYearRegex.Match(core);
        if (m1.Success)
        {
            // The file keeps the letter's case but the labels are upper-cased: pel19d26 gives
            // pel19e26, with labels Rev D and Rev E.
            var letter = m1.Groups["letter"].Value[0];
            var next = IncrementLetter(letter);
            var prefix = m1.Groups["prefix"].Value;
            var suffix = m1.Groups["suffix"].Value;
            var nextCore = $"{prefix}{next}{suffix}";
            var nextFile = nextCore + ext;
            var nextPath = string.IsNullOrWhiteSpace(directory) ? nextFile : Path.Combine(directory, nextFile);
            var curRev = $"Rev {char.ToUpperInvariant(letter)}";
            var nextRev = $"Rev {char.ToUpperInvariant(next)}";
            var projCode = ExtractProjectCode(nextCore);
            return new RevisionSuggestion(curRev, nextRev, nextFile, nextPath, projCode);
        }

        // 2. Try revision letter: Project_Rev_A -> Project_Rev_B
        var m2 = RevLetterRegex.Match(core);
        if (m2.Success)
        {
            var letter = m2.Groups["letter"].Value[0];
            var next = IncrementLetter(letter);
            var prefix = m2.Groups["prefix"].Value;
            var suffix = m2.Groups["suffix"].Value;
            var nextCore = $"{prefix}{next}{suffix}";
            var nextFile = nextCore + ext;
            var nextPath = string.IsNullOrWhiteSpace(directory) ? nextFile : Path.Combine(directory, nextFile);
            var curRev = $"Rev {char.ToUpperInvariant(letter)}";
            var nextRev = $"Rev {char.ToUpperInvariant(next)}";
            var projCode = ExtractProjectCode(nextCore);
            return new RevisionSuggestion(curRev, nextRev, nextFile, nextPath, projCode);
        }

        // 3. Try version number: Project_v1 -> Project_v2
        var m3 = VersionNumRegex.Match(core);
        // A digit run too large for int fails TryParse, so the name drops to the fallback.
        if (m3.Success && int.TryParse(m3.Groups["num"].Value, out int num))
        {
            var nextNum = num + 1;
            var prefix = m3.Groups["prefix"].Value;
            var suffix = m3.Groups["suffix"].Value;
            // Multi-digit numbers keep their width as a minimum: v09 becomes v10 and v099 becomes
            // v100, while v9 becomes v10.
            var nextStr = m3.Groups["num"].Length > 1 ? nextNum.ToString($"D{m3.Groups["num"].Length}") : nextNum.ToString();
            var nextCore = prefix + nextStr + suffix;
            var nextFile = nextCore + ext;
            var nextPath = string.IsNullOrWhiteSpace(directory) ? nextFile : Path.Combine(directory, nextFile);
            var curRev = $"V{num}";
            var nextRev = $"V{nextNum}";
            var projCode = ExtractProjectCode(nextCore);
            return new RevisionSuggestion(curRev, nextRev, nextFile, nextPath, projCode);
        }

        // 4. Fallback: Project.qce -> Project_Rev_B.qce
        var fallback = core + "_Rev_B";
        var fallbackFile = fallback + ext;
        var fallbackPath = string.IsNullOrWhiteSpace(directory) ? fallbackFile : Path.Combine(directory, fallbackFile);
        return new RevisionSuggestion("Rev A", "Rev B", fallbackFile, fallbackPath, "Rev B");
    }

    /// <summary>
    /// Keeps the case and wraps Z to A and z to a; any other character yields B.
    /// </summary>
    private static char IncrementLetter(char c)
    {
        if (c >= 'A' && c < 'Z') return (char)(c + 1);
        if (c >= 'a' && c < 'z') return (char)(c + 1);
        if (c == 'Z') return 'A';
        if (c == 'z') return 'a';
        return 'B';
    }

    /// <summary>
    /// Returns the first space-separated token, or the text unchanged when it is empty or only
    /// spaces.
    /// </summary>
    private static string ExtractProjectCode(string text)
    {
        var parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return text;
        return parts[0];
    }
}
