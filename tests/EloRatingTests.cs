/*
 * Tests the Elo rating program: RunElo writes a chosen number of BattleResult rows to a fresh
 * database, runs EloRatingApp's Main with no arguments and keeps only the tab-separated lines of
 * its console output, which are the header and one line per player.
 */
using System.IO;
using System.Linq;
using GameLogic;
using SQLite;
using Xunit;

namespace Tests
{
    public class EloRatingTests
    {
        /// <summary>
        /// The game function maps each row number to its winner and loser; BattleIds are "b1",
        /// "b2"…, and each timestamp's seconds equal the row number.
        /// </summary>
        private static string[] RunElo(int resultCount, System.Func<int, (string winner, string loser)> game)
        {
            var folder = TestData.NewDataFolder();
            var db = new SQLiteConnection(Path.Combine(folder, "game_for_ai.db"));
            db.CreateTable<BattleResult>();
            for (int i = 1; i <= resultCount; i++)
            {
                var (winner, loser) = game(i);
                db.Insert(new BattleResult { BattleId = $"b{i}", WinnerName = winner, LoserName = loser, Timestamp = $"2026-01-01 00:00:{i:00}" });
            }
            db.Close();

            var output = TestData.CaptureConsole(() => EloRatingApp.Program.Main(new string[0]).GetAwaiter().GetResult());
            // Only lines containing a tab are kept, so other console output is dropped and the
            // result is the header plus the rating rows.
            return output.Split('\n').Select(l => l.Trim()).Where(l => l.Contains('\t')).ToArray();
        }

        [Fact]
        public void RatingsCountResultsFromThe35thOnHighestFirst()
        {
            // Rows 1-34 are ignored; from Id 35: A beats B, A beats C, then B beats A.
            var lines = RunElo(37, i => i switch
            {
                35 => ("A", "B"),
                36 => ("A", "C"),
                37 => ("B", "A"),
                _ => ("Old", "Older"),
            });

            // A: 1500 +16 = 1516, then vs C(1500) +15.3 = 1531.3, then loses to B(1484): -18.1 = 1513.1
            Assert.Equal(new[] { "Player\tRating", "A\t1513.1", "B\t1502.2", "C\t1484.7" }, lines);
        }

        [Fact]
        public void FewerThan35ResultsPrintOnlyTheHeader()
        {
            // With 34 rows, none reaches Id 35, so only the header is printed.
            var lines = RunElo(34, i => ("A", "B"));
            Assert.Equal(new[] { "Player\tRating" }, lines);
        }
    }
}
