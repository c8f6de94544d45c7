/*
 * Rewrites doc-sync.md in place when it holds more date-headed entries than MaxFullEntries, and
 * returns whether it did. Text before the first entry is the preamble, and any history section
 * found there is split off with its bullets kept. The surplus entries from the top of the file
 * become one-line bullets appended after those. The rebuilt file is the preamble, a separator, the
 * history section, a separator, then the kept entries copied verbatim. Because the history section
 * lands before the first entry, the next run finds it again in the preamble.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace ProjectFlow.Agent.Services;

/// <summary>
/// Keeps docs/project/doc-sync.md bounded: once more than MaxFullEntries semantic entries exist,
/// the oldest ones are demoted to bullets under a "## Histórico resumido" section.
/// Entries are top-level H2 headers matching "## YYYY-MM-DD ...".
/// </summary>
public sealed class DocSyncRotationService
{
    public const int MaxFullEntries = 15;

    private const string HistorySectionHeader = "## Histórico resumido";

    /// <summary>
    /// Multiline lets ^ and $ match per line; the history header has no date, so it never counts as
    /// an entry.
    /// </summary>
    private static readonly Regex EntryHeaderRegex =
        new(@"^## (\d{4}-\d{2}-\d{2}.*)$", RegexOptions.Multiline);

    private static readonly Regex ScopeRegex =
        new(@"\*\*Escopo:\*\*\s*`([a-z-]+)`");

    public async Task<bool> RotateIfNeededAsync(string projectRootPath, CancellationToken ct = default)
    {
        var filePath = Path.Combine(projectRootPath, "docs", "project", "doc-sync.md");
        if (!File.Exists(filePath))
        {
            return false;
        }

        var content = await File.ReadAllTextAsync(filePath, ct);
        var matches = EntryHeaderRegex.Matches(content);

        if (matches.Count <= MaxFullEntries)
        {
            return false;
        }

        // With 18 headers, 3 are demoted: the first three in file order, whatever their dates.
        var entriesToDemote = matches.Count - MaxFullEntries;
        var firstEntryStart = matches[0].Index;
        var preamble = content[..firstEntryStart];

        var existingHistoryBullets = ExtractExistingHistoryBullets(preamble, out var preambleWithoutHistory);

        var newBullets = new List<string>();
        for (var i = 0; i < entriesToDemote; i++)
        {
            var title = matches[i].Groups[1].Value.Trim();
            var entryEnd = i + 1 < matches.Count ? matches[i + 1].Index : content.Length;
            var entryBody = content[matches[i].Index..entryEnd];

            // The scope is searched only inside this entry's own body, e.g. **Escopo:** `api-docs`
            // yields a bullet ending in — `api-docs`; the rest of the entry's text is dropped.
            var scopeMatch = ScopeRegex.Match(entryBody);
            var scope = scopeMatch.Success ? scopeMatch.Groups[1].Value : null;

            newBullets.Add(scope is null
                ? $"- {title}"
                : $"- {title} — `{scope}`");
        }

        var preambleTrimmed = preambleWithoutHistory.TrimEnd();
        // A trailing --- is removed because a separator is appended right after it, which would
        // otherwise double it on every run.
        if (preambleTrimmed.EndsWith("---", StringComparison.Ordinal))
        {
            preambleTrimmed = preambleTrimmed[..^3].TrimEnd();
        }

        var rebuilt = new System.Text.StringBuilder();
        rebuilt.Append(preambleTrimmed).Append("\n\n---\n\n");
        rebuilt.Append(HistorySectionHeader).Append("\n\n");
        foreach (var bullet in existingHistoryBullets)
        {
            rebuilt.Append(bullet).Append('\n');
        }
        foreach (var bullet in newBullets)
        {
            rebuilt.Append(bullet).Append('\n');
        }
        rebuilt.Append("\n---\n\n");

        for (var i = entriesToDemote; i < matches.Count; i++)
        {
            var entryEnd = i + 1 < matches.Count ? matches[i + 1].Index : content.Length;
            rebuilt.Append(content[matches[i].Index..entryEnd]);
        }

        await File.WriteAllTextAsync(filePath, rebuilt.ToString(), ct);
        return true;
    }

    private static List<string> ExtractExistingHistoryBullets(string preamble, out string preambleWithoutHistory)
    {
        var historyIndex = preamble.IndexOf(HistorySectionHeader, StringComparison.Ordinal);
        if (historyIndex < 0)
        {
            preambleWithoutHistory = preamble;
            return [];
        }

        preambleWithoutHistory = preamble[..historyIndex];
        var historyChunk = preamble[historyIndex..];
        // Only lines starting with a dash and a space survive, so headings and prose in the
        // history chunk are discarded; \r is trimmed so CRLF files still give clean bullets.
        var lines = historyChunk.Split('\n');

        var bullets = new List<string>();
        foreach (var line in lines)
        {
            if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                bullets.Add(line.TrimEnd('\r'));
            }
        }

        return bullets;
    }
}
