/*
 * Wraps a single SqlConnection, built from the ePlanner connection string, behind helpers that run
 * SQL and return tables, scalars or row counts. Every command method first calls Connect, which
 * creates and opens the connection on first use and reuses it afterwards. Each SqlCommand is bound
 * to that connection and to _transaction, so work joins whatever transaction the Transaction class
 * has started on this instance. Failures go through ThrowDatabaseException, which probes the
 * server to tell a dropped connection from an ordinary SQL error. Connection state changes are
 * republished through ConnectionStateChanged, and static helpers turn DBNull and null column
 * values into typed defaults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Text;

using System.Linq;


namespace ePlanner
{
    /// <summary>
    /// One instance owns one connection, and Dispose closes it; the using blocks in GetNowTime and
    /// TestConnection rely on this.
    /// </summary>
    public class Database : IDisposable
    {
        #region Attributes
        /// <summary>
        /// Created by the first Connect and set back to null by Disconnect, so the next Connect
        /// builds a fresh connection.
        /// </summary>
        private SqlConnection _connection = null;
        private string _connectionString = null;
        /// <summary>
        /// When true, the next transition to Open is reported as Restore instead of Open, and that
        /// transition clears it.
        /// </summary>
        private bool _connectionLost = false;
        /// <summary>
        /// Set and cleared by Transaction; every command created here passes it, so while it is
        /// non-null all statements run inside that transaction.
        /// </summary>
        protected internal SqlTransaction _transaction = null;
        #endregion
        #region Constructors
        public Database()
        {
            // Read once here; changing it later goes through the ConnectionString setter.
            _connectionString = ConfigurationManager.ConnectionStrings["ePlanner"].ConnectionString;
        }
        #endregion
        #region Status_events
        public event ConnectionStateChangedEventHandler ConnectionStateChanged;
        #endregion
        #region Functions
        /// <summary>
        /// Maps a value for use as a parameter: null and the empty string become DBNull.Value, and
        /// anything else passes through unchanged, so a string of spaces is still stored as spaces.
        /// </summary>
        public static object ConvertValueToDB(object value)
        {
            object res = DBNull.Value;
            if (value != null)
            {
                res = value;
                if (res is string)
                {
                    if (String.IsNullOrEmpty((string)res))
                    {
                        res = DBNull.Value; // Empty string as null
                    }
                }
            }
            return res;
        }
        #endregion
        #region IDisposable_Members
        /// <summary>
        /// Only closes the connection, so a later Connect on the same instance builds and opens a
        /// new one.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
        #endregion
        #region Privates
        private void DoConnectionStateChanged(ConnectionStateEventType stateEventType)
        {
            // An event with no subscribers is skipped instead of being invoked on null.
            if (ConnectionStateChanged != null)
            {
                ConnectionStateChanged(this, stateEventType);
            }
        }
        /// <summary>
        /// Translates the connection's StateChange into this class's events. Leaving Closed or
        /// Broken for Open reports Open, or Restore if the connection was marked lost. Moving from
        /// any other state into Closed or Broken reports Closed. Other transitions, such as Open to
        /// Executing, report nothing.
        /// </summary>
        private void Connection_StateChange(object sender, StateChangeEventArgs e)
        {
            //ConnectionState.Closed  El objeto está cerrado.
            //ConnectionState.Open    El objeto está abierto.
            //ConnectionState.Connecting  El objeto está conectándose.
            //ConnectionState.Executing   El objeto está ejecutándose.
            //ConnectionState.Fetching    El objeto está recuperando filas.
            //ConnectionState.Broken  La conexión con el origen de datos se ha interrumpido. Y solo puede ocurrir 
            //después de que se haya establecido la conexión, y se produce cuando la conexión puede restablecerse o cerrarse.

            if (e.OriginalState == ConnectionState.Broken || e.OriginalState == ConnectionState.Closed)
            {
                if (e.CurrentState == ConnectionState.Open)
                {
                    if (_connectionLost)
                    {
                        _connectionLost = false;
                        DoConnectionStateChanged(ConnectionStateEventType.Restore);
                    }
                    else
                    {
                        DoConnectionStateChanged(ConnectionStateEventType.Open);
                    }
                }
            }
            else
            {
                if (e.CurrentState == ConnectionState.Broken || e.CurrentState == ConnectionState.Closed)
                {
                    DoConnectionStateChanged(ConnectionStateEventType.Closed);
                }
            }
        }
        /// <summary>
        /// Probes the server with a trivial query on the current connection and transaction; any
        /// exception counts as lost and raises the Lost event. Returns false only when the probe
        /// succeeds.
        /// </summary>
        private bool IsDatabaseLost()
        {
            bool ret = true;
            try
            {
                using (SqlCommand command = new SqlCommand("select @@VERSION", _connection, _transaction))
                {
                    command.ExecuteScalar();
                    // Si ha llegado hasta aqui es que la BD está accesible
                    ret = false;
                }
            }
            catch { }

            if (ret == true)
            {
                DoConnectionStateChanged(ConnectionStateEventType.Lost);
            }

            return ret;
        }
        #endregion
        #region Database_Connect

        public SqlConnection Connection
        {
            get { return _connection; }
        }
        public string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                // The ordinal comparison means a change of letter case alone still counts as a new
                // string. Any change drops the current connection, so the next command opens one
                // with the new value.
                if (!String.Equals(_connectionString, value, StringComparison.Ordinal))
                {
                    _connectionString = value;
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// Throwing variant used by every command method. The out variant returns false only after
        /// recording an error, so with the default argument callers see either true or a
        /// DatabaseException wrapping the cause.
        /// </summary>
        public bool Connect(bool canThrowException = true)
        {
            Exception error = null;
            bool ret = Connect(out error);
            if (canThrowException && error != null)
            {
                throw new DatabaseException("Unable to connect to database", error);
            }
            return ret;
        }
        /// <summary>
        /// Non-throwing variant: returns true when the connection is already usable or opens now.
        /// Returns false with error set when the connection string is blank or Open fails.
        /// </summary>
        public bool Connect(out Exception error)
        {
            bool ret = false;
            error = null;

            if (_connection == null)
            {
                if (String.IsNullOrWhiteSpace(_connectionString))
                {
                    error = new DatabaseException("Connection string not defined");     // ConnectionStrings
                }
                else
                {
                    _connection = new SqlConnection(_connectionString);
                    // Subscribed once per connection object. Disconnect disposes that object, so a
                    // later Connect subscribes on the new one.
                    _connection.StateChange += new StateChangeEventHandler(Connection_StateChange);
                }
            }

            if (_connection != null)
            {
                // Only Closed or Broken connections are reopened. Any other state, such as Open or
                // Connecting, is taken as usable and returns true without calling Open.
                if (_connection.State == ConnectionState.Broken || _connection.State == ConnectionState.Closed)
                {
                    try
                    {
                        _connection.Open();
                        ret = true;
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                }
                else
                {
                    ret = true;
                }
            }

            return ret;
        }
        public void Disconnect()
        {
            if (_connection != null)
            {
                // Closing an open connection fires StateChange, which reports Closed to
                // subscribers before the object is dropped.
                _connection.Close();
                _connection.Dispose();
                _connection = null;
            }
        }
        #endregion

        #region Database_Commands
        /// <summary>
        /// Always throws. If the probe finds the server unreachable, the connection is dropped and
        /// a DatabaseException saying so wraps the cause. Otherwise the cause is wrapped with the
        /// custom message or rethrown as is. Every caller here passes null, so an ordinary SQL
        /// error reaches the caller as its original exception.
        /// </summary>
        private void ThrowDatabaseException(Exception ex, string customMessage)
        {
            // Comprobar si hemos perdido la BD
            if (IsDatabaseLost())
            {
                Disconnect();
                throw new DatabaseException("Database connection lost", ex);
            }
            else
            {
                if (!String.IsNullOrWhiteSpace(customMessage))
                {
                    throw new DatabaseException(customMessage, ex);
                }
                else
                {
                    throw ex;
                }
            }
        }
        public DataTable Select(string sql)
        {
            return Select(sql, null);
        }
        /// <summary>
        /// Fills a new DataTable from the query. Parameters are added only when the array has
        /// entries; a null or empty array runs the SQL as written.
        /// </summary>
        public DataTable Select(string sql, SqlParameter[] parameters)
        {
            DataTable ret = null;

            if (Connect())
            {
                using (SqlCommand command = new SqlCommand(sql, _connection, _transaction))
                {
                    if (parameters != null && parameters.Count() > 0)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                    {
                        ret = new DataTable();
                        try
                        {
                            adapter.Fill(ret);
                        }
                        catch (Exception ex)
                        {
                            // The partly filled table is discarded before the exception is raised,
                            // so a caller never receives half a result.
                            ret.Dispose();
                            ret = null;
                            ThrowDatabaseException(ex, null);
                        }
                    }
                }
            }
            return ret;
        }
        // Devuelve Null si no encuentra registro
        public int? SelectInt(string sql)
        {
            return SelectInt(sql, null);
        }
        /// <summary>
        /// ExecuteScalar reads the first column of the first row. No rows gives null and a database
        /// NULL gives DBNull, and both leave the result null. Convert.ToInt32 rounds fractional
        /// values to the nearest even integer, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public int? SelectInt(string sql, SqlParameter[] parameters)
        {
            int? ret = null;

            if (Connect())
            {
                using (SqlCommand command = new SqlCommand(sql, _connection, _transaction))
                {
                    if (parameters != null && parameters.Count() > 0)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    try
                    {
                        object value = command.ExecuteScalar();
                        if (value != null && !Convert.IsDBNull(value))
                        {
                            ret = Convert.ToInt32(value);
                        }
                    }
                    catch (Exception ex)
                    {
                        ThrowDatabaseException(ex, null);
                    }
                }
            }
            return ret;
        }
        // Devuelve Null si no encuentra registro
        public double? SelectFloat(string sql)
        {
            return SelectFloat(sql, null);
        }
        public double? SelectFloat(string sql, SqlParameter[] parameters)
        {
            double? ret = null;

            if (Connect())
            {
                using (SqlCommand command = new SqlCommand(sql, _connection, _transaction))
                {
                    if (parameters != null && parameters.Count() > 0)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    try
                    {
                        object value = command.ExecuteScalar();
                        if (value != null && !Convert.IsDBNull(value))
                        {
                            ret = Convert.ToDouble(value);
                        }
                    }
                    catch (Exception ex)
                    {
                        ThrowDatabaseException(ex, null);
                    }
                }
            }
            return ret;
        }
        public string SelectString(string sql)
        {
            return SelectString(sql, null);
        }
        /// <summary>
        /// Returns null for no row or a NULL column; any other value is turned into text with
        /// Convert.ToString.
        /// </summary>
        public string SelectString(string sql, SqlParameter[] parameters)
        {
            string ret = null;

            if (Connect())
            {
                using (SqlCommand command = new SqlCommand(sql, _connection, _transaction))
                {
                    if (parameters != null && parameters.Count() > 0)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    try
                    {
                        object value = command.ExecuteScalar();
                        if (value != null && !Convert.IsDBNull(value))
                        {
                            ret = Convert.ToString(value);
                        }
                    }
                    catch (Exception ex)
                    {
                        ThrowDatabaseException(ex, null);
                    }
                }
            }
            return ret;
        }
        public DateTime? SelectDateTime(string sql)
        {
            return SelectDateTime(sql, null);
        }
        /// <summary>
        /// Returns null for no row or a NULL column. A string column is parsed by
        /// Convert.ToDateTime using the current culture.
        /// </summary>
        public DateTime? SelectDateTime(string sql, SqlParameter[] parameters)
        {
            DateTime? ret = null;

            if (Connect())
            {
                using (SqlCommand command = new SqlCommand(sql, _connection, _transaction))
                {
                    if (parameters != null && parameters.Count() > 0)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    try
                    {
                        object value = command.ExecuteScalar();
                        if (value != null && !Convert.IsDBNull(value))
                        {
                            ret = Convert.ToDateTime(value);
                        }
                    }
                    catch (Exception ex)
                    {
                        ThrowDatabaseException(ex, null);
                    }
                }
            }
            return ret;
        }

        public int Update(string sql)
        {
            return Update(sql, null);
        }
        /// <summary>
        /// Returns the count that ExecuteNonQuery reports for the statement.
        /// </summary>
        public int Update(string sql, SqlParameter[] parameters)
        {
            int ret = -1;

            if (Connect())
            {
                using (SqlCommand command = new SqlCommand(sql, _connection, _transaction))
                {
                    if (parameters != null && parameters.Count() > 0)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    try
                    {
                        ret = command.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        ThrowDatabaseException(ex, null);
                    }
                }
            }
            return ret;
        }
        public int Insert(string sql)
        {
            return Insert(sql, null);
        }
        /// <summary>
        /// Runs the same path as Update, so the result is the affected row count, not a generated
        /// key.
        /// </summary>
        public int Insert(string sql, SqlParameter[] parameters)
        {
            return Update(sql, parameters);
        }

        /// <summary>
        /// Runs a stored procedure by name with no parameters and discards any result rows or
        /// return value.
        /// </summary>
        public void ExecuteProcedure(string name)
        {
            if (Connect())
            {
                using (SqlCommand command = new SqlCommand(name, _connection, _transaction))
                {
                    try
                    {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        ThrowDatabaseException(ex, null);
                    }
                }
            }
        }



        /// <summary>
        /// Uses a separate Database instance, so the query does not join a transaction open on
        /// another instance. Any failure, including an unreachable server, falls back to the web
        /// server's local clock, and so does a NULL result.
        /// </summary>
        public static DateTime GetNowTime()
        {
            DateTime ret = DateTime.Now;
            try
            {
                using (Database database = new Database())
                {
                    String sql = "select getdate()";
                    DateTime? now = database.SelectDateTime(sql);
                    if (now != null)
                    {
                        ret = now.Value;
                    }
                }
            }
            catch { }
            return ret;
        }

        /// <summary>
        /// Opens and immediately disposes a fresh connection. On failure the result is false and
        /// error holds the full exception text, including its stack trace.
        /// </summary>
        public static bool TestConnection(out string error)
        {
            bool ret = false;
            error = null;

            try
            {
                using (Database database = new Database())
                {
                    Exception exceptionError;
                    ret = database.Connect(out exceptionError);
                    if (exceptionError != null)
                    {
                        error = exceptionError.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.ToString();
            }
            return ret;
        }

        #endregion

        #region Common_Conversions
        /// <summary>
        /// The conversion helpers share one rule: null and DBNull yield the default, and anything
        /// else goes through the matching Convert method, which throws for values it cannot
        /// convert.
        /// </summary>
        public static int ConvertToInt(object value, int defaultValue = 0)
        {
            int ret = defaultValue;
            if (value != null && !Convert.IsDBNull(value))
            {
                ret = Convert.ToInt32(value);
            }
            return ret;
        }
        public static double ConvertToFloat(object value, double defaultValue = 0.0)
        {
            double ret = defaultValue;
            if (value != null && !Convert.IsDBNull(value))
            {
                ret = Convert.ToDouble(value);
            }
            return ret;
        }

        public static decimal ConvertToDecimal(object value, decimal defaultValue = 0.0M)
        {
            decimal ret = defaultValue;
            if (value != null && !Convert.IsDBNull(value))
            {
                ret = Convert.ToDecimal(value);
            }
            return ret;
        }

        /// <summary>
        /// Byte arrays are decoded as UTF-8. An empty array keeps the default, so new byte[0] with
        /// the default null gives null, not an empty string.
        /// </summary>
        public static string ConvertToStr(object value, string defaultValue = null)
        {
            string ret = defaultValue;
            if (value != null && !Convert.IsDBNull(value))
            {
                if (value is byte[])
                {
                    byte[] bytes = (byte[])value;
                    if (bytes != null && bytes.Length > 0)
                    {
                        ret = Encoding.UTF8.GetString(bytes);
                    }
                }
                else
                {
                    ret = Convert.ToString(value);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the array itself only when the value is a byte[]; any other type, such as a
        /// string, gives null.
        /// </summary>
        public static byte[] ConvertToByteArray(object value)
        {
            byte[] ret = null;
            if (value != null && !Convert.IsDBNull(value))
            {
                if (value is byte[])
                {
                    ret = (byte[])value;
                }
            }
            return ret;
        }

        /// <summary>
        /// Non-bool values are compared as trimmed upper-case text against A, Y and 1. For example,
        /// the integer 1 and the string " y " give true, while 0, 2 and the string TRUE give false.
        /// </summary>
        public static bool ConvertToBool(object value, bool defaultValue = false)
        {
            bool ret = defaultValue;
            if (value != null && !Convert.IsDBNull(value))
            {
                if (value is bool)
                {
                    ret = (bool)value;
                }
                else
                {
                    string str = Convert.ToString(value).ToUpper().Trim();
                    ret = ((str == "A") || (str == "Y") || (str == "1"));
                }
            }
            return ret;
        }

        public static DateTime? ConvertToNullableDateTime(object value)
        {
            DateTime? ret = null;
            if (value != null && !Convert.IsDBNull(value))
            {
                ret = Convert.ToDateTime(value);
            }
            return ret;
        }
        /// <summary>
        /// Unlike ConvertToNullableDateTime, a missing value yields DateTime.MinValue, so callers
        /// must test against that instead of null.
        /// </summary>
        public static DateTime ConvertToDateTime(object value)
        {
            DateTime ret = DateTime.MinValue;
            if (value != null && !Convert.IsDBNull(value))
            {
                ret = Convert.ToDateTime(value);
            }
            return ret;
        }

        /// <summary>
        /// True for both a C# null and a database NULL (DBNull.Value).
        /// </summary>
        public static bool IsNull(object value)
        {
            return (value == null || Convert.IsDBNull(value));
        }
        #endregion
    }
}
