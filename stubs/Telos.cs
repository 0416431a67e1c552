/*
 * Stand-in for the Telos framework, the host program that creates SGESv for each client thread;
 * it can't be had here. Only the members that SGESv.cs and the entity classes call are here. The
 * host's own session and login handling is not rebuilt; the persistence broker hands its SQL on to
 * SQLite for real, and Raise looks its message up in the registered messages (src/Mensagens.txt).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

using Telos.Server.Context;
using Telos.Server.Exception;
using Telos.Server.Persistence;

namespace Telos.Context { }
namespace Telos.Server.Forms { }
namespace Telos.Server.Isolator { }
namespace Telos.Server.WorkFlow { }

namespace Telos.Server
{
    /// <summary>
    /// What the host reads of a side server.
    /// </summary>
    public interface ITelosSideSv
    {
        string Version { get; }
        string Url { get; }
    }

    /// <summary>
    /// Base of the application server classes that the host creates for each client thread.
    /// </summary>
    public abstract class TelosMainSv
    {
        protected TelosMainSv(TelosThreadContext thread)
        {
            this.Thread = thread;
        }

        protected TelosThreadContext Thread { get; private set; }

        public virtual void Dispose()
        {
        }

        public abstract void SessionActivate(DataSet sessionInfo);
        public abstract void ValidateUser(TelosPersistenceBroker pb);
        public abstract void ValidateLogin(TelosPersistenceBroker pb);
        public abstract void Initialize(TelosPersistenceBroker pb);
        public abstract void GetPresentationInfo(DataSet infoSet);
        public abstract void VerifyExecution(object[] info, TelosPersistenceBroker pb);
    }
}

namespace Telos.Server.Context
{
    /// <summary>
    /// One client thread: its session and its exception object.
    /// </summary>
    public class TelosThreadContext
    {
        public TelosSession Session { get; } = new TelosSession();
        public TelosException Exception { get; } = new TelosException();
    }

    public class TelosSession
    {
        public string UserId { get; set; }
        public object CustomValue { get; set; } = new Hashtable();
        public TelosApplication Application { get; } = new TelosApplication();
    }

    public class TelosApplication
    {
        public string FullConfigPath { get; set; }
        // The setting that names the SQLite database file the brokers open.
        public string DatabaseFile { get; set; }
    }
}

namespace Telos.Server.Exception
{
    /// <summary>
    /// The thread's current error: Raise records it, Clear forgets it.
    /// </summary>
    public class TelosException
    {
        // Registered messages, one a line: source, number and text, separated by spaces.
        private static readonly Dictionary<string, string> mensagens = File
            .ReadLines(Path.Combine(AppContext.BaseDirectory, "Mensagens.txt"))
            .Select(linha => linha.Split(' ', 3))
            .ToDictionary(partes => partes[0] + " " + partes[1], partes => partes[2]);

        public int Number { get; private set; }
        public string FullDescription { get; private set; }

        public void Raise(string source, int number)
        {
            this.Raise(source, number, null);
        }

        public void Raise(string source, int number, string detail)
        {
            string chave = source + " " + number;
            string mensagem;
            mensagens.TryGetValue(chave, out mensagem);
            this.Number = number;
            this.FullDescription = chave + ":" + (mensagem == null ? string.Empty : " " + mensagem) + (detail == null ? string.Empty : " " + detail);
        }

        public void Clear()
        {
            this.Number = 0;
            this.FullDescription = null;
        }
    }

    public static class TelosExceptionLog
    {
        public static void Record(TelosThreadContext thread, System.Exception ex)
        {
            Console.Error.WriteLine(thread.Exception.FullDescription);
            Console.Error.WriteLine(ex);
        }
    }
}

namespace Telos.Server.Persistence
{
    /// <summary>
    /// A connection to the database named by the application's DatabaseFile setting.
    /// </summary>
    public class TelosPersistenceBroker : IDisposable
    {
        public enum TELOS_AUTHENTICATION_TYPE { MASTER }

        private readonly TelosThreadContext thread;
        private SqliteConnection connection;

        public TelosPersistenceBroker(TelosThreadContext thread)
        {
            this.thread = thread;
        }

        public void OpenConnection(TELOS_AUTHENTICATION_TYPE authenticationType)
        {
            // Opens an existing file only: a wrong name fails here instead of making an empty database.
            SqliteConnectionStringBuilder cs = new SqliteConnectionStringBuilder();
            cs.DataSource = this.thread.Session.Application.DatabaseFile;
            cs.Mode = SqliteOpenMode.ReadWrite;
            this.connection = new SqliteConnection(cs.ToString());
            this.connection.Open();
        }

        /// <summary>
        /// Runs the query and returns its open reader; the values, if any, are bound in order to
        /// the parameters @p0, @p1, ...
        /// </summary>
        public IDataReader ExecuteQuery(string sql, params object[] values)
        {
            SqliteCommand command = this.connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command.ExecuteReader();
        }

        public void CloseConnection()
        {
            this.connection.Close();
        }

        public void Dispose()
        {
            if (this.connection != null)
            {
                this.connection.Dispose();
            }
        }
    }
}

namespace Telos.Server.Boundary
{
    /// <summary>
    /// The host's own session and login handling, which SGESv hands on to; not rebuilt, so each
    /// hand-off ends here.
    /// </summary>
    public static class TelosBoundaryBroker
    {
        public static void SessionActivate(DataSet sessionInfo, TelosThreadContext thread)
        {
        }

        public static void ValidateUser(TelosPersistenceBroker pb)
        {
        }

        public static void ValidateLogin(TelosPersistenceBroker pb)
        {
        }
    }
}
