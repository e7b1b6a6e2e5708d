// Stand-in for the platform's leaderboard service that the game's host hands to Boards.Backend:
// keeps each board's best entries in one text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renrovia;

sealed class FileBoards : IBoardBackend
{
    const int Keep = 10;
    readonly string path;

    public FileBoards(string path) { this.path = path; }

    // One line an entry: board, score, then the entry's stats.
    public void Submit(string board, int score, int[] details)
    {
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        lines.Add(board + " " + score + " " + string.Join(",", details ?? new int[0]));
        var kept = lines.Select(l => l.Split(' ')).GroupBy(p => p[0])
            .SelectMany(g => g.OrderByDescending(p => int.Parse(p[1])).Take(Keep))
            .Select(p => string.Join(" ", p));
        File.WriteAllLines(path, kept);
    }
}
