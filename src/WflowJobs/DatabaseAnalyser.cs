/*
 * Reads and updates the index state of archive headers in the archive SQL database. Each call asks
 * the bnWin wrapper for the archive connection string, rejects it unless it starts with "sql",
 * converts it with ConnectionstringBuilder and opens a new connection. GetNewFiles returns the IDs
 * that are neither indexed nor deleted. SetFileIdAsDone sets Indiziert to 1 for one ID, which
 * drops it from later GetNewFiles results.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.Wrapper.Basics;
using static ALVEDOR.ArchivIndexerService.Wrapper.Basics.BasicsWrapper;

namespace ALVEDOR.ArchivIndexerService.WflowJobs
{
    public class DatabaseAnalyser
    {
        private readonly ILogger _logger;
        private readonly BasicsWrapperFactory _factory;
        private readonly ConnectionstringBuilder _connectionstringBuilder;
        public DatabaseAnalyser(ILogger logger, BasicsWrapperFactory factory , ConnectionstringBuilder connectionstringBuilder)
        {
            this._logger = logger;
            this._factory = factory; 
            this._connectionstringBuilder = connectionstringBuilder;
        }

        public IEnumerable<int> GetNewFiles()
        {
            var connectionString = this.GetConnectionString();

            var idsInArchive = new List<int>();
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // NULL and 0 both count as not indexed. All IDs go into a list before the
                    // connection closes, so the caller iterates without an open reader.
                    cmd.CommandText = "SELECT ID FROM ArchivHeader WHERE (Indiziert IS NULL OR Indiziert = 0) AND (GELOESCHT = 0) order by ID Desc";
                    var resultSet = cmd.ExecuteReader();
                    while (resultSet.Read())
                        idsInArchive.Add(resultSet.GetInt32(0));
                }
            }

            this._logger.LogDebug("Count: " + idsInArchive.Count);
            return idsInArchive;
        }

        private string GetConnectionString()
        {
            var bnWin = this._factory.RequestWrapper();
            var fullqualifiedConnectionstring = bnWin.GetDbConnectionstring(DbArt.Archivdaten);

            this._logger.LogDebug("Connectioninfo by bnWin received.");

            // The prefix check ignores case, so "SQL..." and "sql..." both pass. The exception
            // ends the whole run when GetNewFiles calls this, but only the current ID when
            // SetFileIdAsDone does.
            if (!fullqualifiedConnectionstring.StartsWith("sql", StringComparison.CurrentCultureIgnoreCase))
                throw new InvalidOperationException("Archives-Database is no Sql-database!");

            var connectionString = this._connectionstringBuilder.GetConnectionstring(fullqualifiedConnectionstring);
            return connectionString;
        }

        /// <summary>
        /// Marks an archive id as done.
        /// </summary>
        /// <param name="fileId">The archive id of the file to be marked.</param>
        public void SetFileIdAsDone(int fileId)
        {
            var connectionString = this.GetConnectionString();

            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "Update ArchivHeader set Indiziert = 1 where ID = @id;";
                    // The ID is passed as a parameter and not built into the SQL text. An unknown
                    // ID updates 0 rows, and that is only logged.
                    cmd.Parameters.AddWithValue("id", fileId);
                    var affectedRows = cmd.ExecuteNonQuery();
                    this._logger.LogDebug($"Rows affected: {affectedRows}");
                }
            }
        }
    }
}
