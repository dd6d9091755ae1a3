// Stand-in for System.Data.SQLite: the connection, command, reader and exception members that
// PluginRawBruker2 calls, each handed on to Mono.Data.Sqlite.
using System;
using Mono.Data.Sqlite;

namespace System.Data.SQLite
{
    public class SQLiteConnection : IDisposable
    {
        internal readonly SqliteConnection connection = new SqliteConnection();

        public string ConnectionString
        {
            get { return connection.ConnectionString; }
            set { connection.ConnectionString = value; }
        }

        public void Open()
        {
            connection.Open();
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }

    public class SQLiteParameterCollection
    {
        private readonly SqliteParameterCollection parameters;

        internal SQLiteParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        public void AddWithValue(string parameterName, object value)
        {
            parameters.AddWithValue(parameterName, value);
        }
    }

    public class SQLiteCommand : IDisposable
    {
        private readonly SqliteCommand command;

        public SQLiteCommand(SQLiteConnection connection)
        {
            command = connection.connection.CreateCommand();
            Parameters = new SQLiteParameterCollection(command.Parameters);
        }

        public string CommandText
        {
            get { return command.CommandText; }
            set { command.CommandText = value; }
        }

        public SQLiteParameterCollection Parameters { get; }

        public SQLiteDataReader ExecuteReader()
        {
            return new SQLiteDataReader(command.ExecuteReader());
        }

        public int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }

    public class SQLiteDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;

        internal SQLiteDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read()
        {
            return reader.Read();
        }

        public bool IsDBNull(int i)
        {
            return reader.IsDBNull(i);
        }

        public long GetInt64(int i)
        {
            return reader.GetInt64(i);
        }

        public int GetInt32(int i)
        {
            return reader.GetInt32(i);
        }

        public double GetDouble(int i)
        {
            return reader.GetDouble(i);
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }

    /// <summary>
    /// Only this parameterless constructor exists, and no member here throws this type. Failures
    /// come from Mono.Data.Sqlite as its own exceptions, so a catch of SQLiteException does not see
    /// them. In the library, failing calls throw SQLiteException.
    /// </summary>
    public class SQLiteException : Exception
    {
        public SQLiteException()
        {
        }
    }
}
