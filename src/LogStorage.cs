/*
 * Deletes whole groups of managed log files, oldest first, until the remaining size plus a reserve
 * fits within a limit. Groups that are active or held open elsewhere are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
namespace NorleMex;

internal static class LogStorage
{
    internal const long MaximumBytes = 50L * 1024 * 1024, PairBytes = 5L * 1024 * 1024;
    /// <summary>
    /// Group 2 is the timestamp-and-hex identifier and group 3 is an index. An inventory file and a
    /// fueling file that share both form one pair.
    /// </summary>
    static readonly Regex ManagedName = new Regex(
        @"^(inventory|fueling)-(\d{8}T\d{6}Z-[0-9a-f]{8})-(\d+)\.jsonl$",
        RegexOptions.CultureInvariant);

    internal static long Trim(string directory, string[] active, long limit, long reserve = PairBytes)
    {
        if (!Directory.Exists(directory)) return 0;
        var files = Directory.GetFiles(directory, "*.jsonl").Select(p => new FileInfo(p))
            .Where(f => ManagedName.IsMatch(f.Name)).ToArray();
        long total = files.Sum(f => f.Length);
        var protectedPaths = new HashSet<string>(active.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        // Sorting identifiers ordinally puts earlier timestamps first. Indexes are compared as
        // numbers, so index 10 follows 9 rather than 1.
        var pairs = files.GroupBy(f => ManagedName.Match(f.Name).Groups[2].Value + "/" +
                ManagedName.Match(f.Name).Groups[3].Value)
            .OrderBy(g => g.Key.Split('/')[0], StringComparer.Ordinal)
            .ThenBy(g => long.Parse(g.Key.Split('/')[1], CultureInfo.InvariantCulture));
        foreach (var pair in pairs)
        {
            if (total + reserve <= limit) break;
            var pairFiles = pair.ToArray();
            // Full paths are compared case-insensitively, so a pair containing any active file is
            // kept.
            if (pairFiles.Any(f => protectedPaths.Contains(f.FullName))) continue;
            // Each file is opened with FileShare.None. If any file is held open elsewhere, the
            // open fails and the whole pair is skipped, and the handles are closed before
            // deleting.
            var handles = new List<FileStream>();
            try
            {
                foreach (var file in pairFiles)
                    handles.Add(new FileStream(file.FullName, FileMode.Open,
                        FileAccess.Read, FileShare.None));
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            finally
            {
                foreach (var handle in handles) handle.Dispose();
            }
            foreach (var file in pairFiles)
            {
                // Only sizes that were actually deleted are subtracted, so a failed delete leaves
                // the total unchanged.
                try { long size = file.Length; File.Delete(file.FullName); total -= size; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        // The result can still exceed the limit when pairs were protected or locked.
        return total;
    }
}
