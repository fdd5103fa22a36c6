/*
 * Reads winner and loser pairs from the battle-result table in a SQLite file under Unity's
 * persistent data path and replays them in timestamp order to build Elo ratings. It then logs
 * every player, highest rating first, as tab-separated lines.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using GameLogic;
using SQLite;


namespace EloRatingApp
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            string dbPath = Path.Combine(UnityEngine.Application.persistentDataPath, "game_for_ai.db");
            var connection = new SQLiteAsyncConnection(dbPath, true);
            var ratings = new Dictionary<string, double>();

            // Id >= 35 最近のデータのみを使うようにしている
            var records = await connection.QueryAsync<GameLogic.BattleResult>("SELECT WinnerName, LoserName FROM BattleResult WHERE Id >= 35 ORDER BY Timestamp, Id");

            // Each record updates the shared dictionary, so the result depends on the query's
            // ORDER BY. Reordering records changes the final ratings.
            foreach (var record in records)
            {
                string winner = record.WinnerName;
                string loser = record.LoserName;

                double ratingWinner = GetRating(ratings, winner);
                double ratingLoser = GetRating(ratings, loser);

                // This is the standard Elo expected score. With both players at 1500 the exponent
                // is 0, so the expected score is 1/(1+1) = 0.5. A 400-point lead for the winner
                // gives 1/(1+0.1) ≈ 0.909.
                double expectedWinner = 1.0 / (1.0 + Math.Pow(10.0, (ratingLoser - ratingWinner) / 400.0));
                double expectedLoser = 1.0 - expectedWinner;

                // K is 32. From 1500 vs 1500 the winner gains 32·0.5 = 16 and the loser drops 16.
                // Because the two expectations sum to 1, the total rating of the pair stays the
                // same.
                double newRatingWinner = ratingWinner + 32 * (1.0 - expectedWinner);
                double newRatingLoser = ratingLoser + 32 * (0.0 - expectedLoser);

                ratings[winner] = newRatingWinner;
                ratings[loser] = newRatingLoser;
            }

            var orderedRatings = SortByRatingDescending(ratings);

            CustomLogger.Log("Player\tRating");
            foreach (var entry in orderedRatings)
            {
                CustomLogger.Log($"{entry.Key}\t{entry.Value:F1}");
            }

        }

        /// <summary>
        /// A player seen for the first time is stored at 1500 before any update, so every name in
        /// the records ends up in the output.
        /// </summary>
        private static double GetRating(Dictionary<string, double> ratings, string player)
        {
            if (!ratings.TryGetValue(player, out var rating))
            {
                rating = 1500.0;
                ratings[player] = rating;
            }

            return rating;
        }

        private static IEnumerable<KeyValuePair<string, double>> SortByRatingDescending(Dictionary<string, double> ratings)
        {
            var sortedList = new List<KeyValuePair<string, double>>(ratings);
            // Comparing b to a sorts in descending order. List.Sort is not stable, so players with
            // equal ratings may come out in any order.
            sortedList.Sort((a, b) => b.Value.CompareTo(a.Value));
            return sortedList;
        }
    }
}
