/*
 * Converts a pipe-separated database descriptor into an SQL Server connection string, choosing
 * either a SQL login or Windows authentication from the fields it finds. It also masks the
 * password field before the descriptor or the result reaches the log.
 */
using ILogger = ALVEDOR.ArchivIndexerService.Logging.ILogger;

namespace ALVEDOR.ArchivIndexerService.WflowJobs;

public class ConnectionstringBuilder
{
    private readonly ILogger _logger;

    public ConnectionstringBuilder(ILogger logger) => _logger = logger;

    public string GetConnectionstring(string connectionBnwinStyle)
    {
        _logger.LogDebug("Get Connectionstring for: " + HidePassword(connectionBnwinStyle));
        // Field 1 is the server and field 2 the database; field 3 is never read, and a descriptor
        // with fewer than three fields throws IndexOutOfRangeException here.
        var parts = connectionBnwinStyle.Split('|');
        var sqlserver = parts[1];
        var sqldb = parts[2];

        string sqluser;
        string sqlpwd;
        // Only 6 or more parts supply a user and password; fewer take the built-in login.
        if (parts.Length < 6)
        {
            sqluser = "kwpadmin";
            sqlpwd = "<db-password>";
        }
        else
        {
            sqluser = parts[4];
            sqlpwd = parts[5];
        }

        // Example: "SQL|srv|Archiv||u|p" gives user u and password p, so a SQL login string is
        // built; if either field is empty, a Trusted_Connection string is built instead.
        var conn = string.IsNullOrEmpty(sqluser) || string.IsNullOrEmpty(sqlpwd)
            ? $@"Server=" + sqlserver + "; Database=" + sqldb + "; Trusted_Connection=yes; Language=German; MultipleActiveResultSets = true;"
            : $@"Server =" + sqlserver + "; Initial Catalog=" + sqldb + "; User =" + sqluser + "; Password = " + sqlpwd + "; Language=German; MultipleActiveResultSets = true;";

        // The empty check is needed because string.Replace throws on an empty search value;
        // otherwise every occurrence of the password text in the result is masked.
        _logger.LogDebug("Connectioninfo converted: " + (string.IsNullOrEmpty(sqlpwd) ? conn : conn.Replace(sqlpwd, "***")));
        return conn;
    }

    /// <summary>
    /// Masks index 5, the same slot GetConnectionstring reads the password from.
    /// </summary>
    internal static string HidePassword(string connectionBnwinStyle)
    {
        if (string.IsNullOrEmpty(connectionBnwinStyle))
            return connectionBnwinStyle;

        var parts = connectionBnwinStyle.Split('|');
        if (parts.Length > 5)
            parts[5] = "***";

        return string.Join("|", parts);
    }
}
