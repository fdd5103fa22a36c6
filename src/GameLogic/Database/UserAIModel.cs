/*
 * Maps a sqlite-net table of user-registered AI models, where Name must be non-null and unique and
 * new instances start enabled.
 */
using SQLite;

namespace GameLogic.Database
{
    public class UserAIModel
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [NotNull] [Unique]
        public string Name { get; set; }

        [NotNull]
        public string DisplayName { get; set; }

        [NotNull]
        public string Host { get; set; }

        [NotNull]
        public string CreatedAt { get; set; }

        public bool IsEnabled { get; set; } = true;
    }
}
