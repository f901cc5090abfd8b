using Microsoft.Data.Sqlite;

namespace qualetro
{
    /// <summary>
    /// The one opened connection that the services share across their sessions and delivery threads.
    /// SqliteConnection keeps a list of its commands that isn't safe for threads (two commands disposed at once
    /// throw, and in a delivery thread that ends the program), so commands are made and disposed under a lock.
    /// </summary>
    public class SharedSqliteConnection(string connectionString) : SqliteConnection(connectionString)
    {
        public override SqliteCommand CreateCommand()
        {
            lock (this) return new Command { Connection = this, CommandTimeout = DefaultTimeout, Transaction = Transaction };
        }

        private sealed class Command : SqliteCommand
        {
            protected override void Dispose(bool disposing)
            {
                lock (Connection!) base.Dispose(disposing);
            }
        }
    }
}
