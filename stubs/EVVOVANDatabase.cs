// Stand-in for the maker's EVVOVANDatabase library: the database engines behind EVVOVANLib.Database.
// MSAccessDatabase stands in for the Jet engine, which can't be had here: it opens the .mdb path as an
// SQLite file and rewrites the Access SQL that SQLite lacks. FireBirdDatabase is the real Firebird client.
using System.Data.Common;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;

namespace EVVOVANDatabase
{
    public abstract class BaseDatabase
    {
        /// <summary>
        /// An open connection to the database.
        /// </summary>
        public abstract DbConnection connect();

        /// <summary>
        /// The sql in the engine's own dialect.
        /// </summary>
        public virtual string translate(string sql)
        {
            return sql;
        }
    }

    public class MSAccessDatabase : BaseDatabase
    {
        protected string path;

        public MSAccessDatabase(string path)
        {
            this.path = System.IO.Path.GetFullPath(path);
        }

        public override DbConnection connect()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + this.path + ";Mode=ReadWrite");
            connection.Open();
            return connection;
        }

        public override string translate(string sql)
        {
            // SELECT TOP n ... becomes SELECT ... LIMIT n
            Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = "SELECT " + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;

            // UPDATE t SET t.column = ... becomes UPDATE t SET column = ...
            return Regex.Replace(sql, @"\bSET\s+\w+\.(\w+)", "SET $1", RegexOptions.IgnoreCase);
        }
    }

    public class FireBirdDatabase : BaseDatabase
    {
        protected string connectionString;

        public FireBirdDatabase(string path, string user, string password)
        {
            FbConnectionStringBuilder builder = new FbConnectionStringBuilder();
            builder.DataSource = "localhost";
            builder.Database = path;
            builder.UserID = user;
            builder.Password = password;
            this.connectionString = builder.ToString();
        }

        public override DbConnection connect()
        {
            FbConnection connection = new FbConnection(this.connectionString);
            connection.Open();
            return connection;
        }
    }
}

namespace EVVOVANDatabase
{
    /// <summary>
    /// Stands in for Quote Plus's Pervasive engine, which can't be had here: the same SQLite file engine as MSAccessDatabase.
    /// </summary>
    public class PervasiveDatabase : MSAccessDatabase
    {
        public PervasiveDatabase(string path)
            : base(path)
        {
        }
    }
}
