using CoreToolKit.Logging;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using CoreToolKit.IO;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com
{
    /// <summary>
    /// Gère une connexion au serveur SQL, l'exécution des requêtes et la file des requêtes en attente.
    /// Les requêtes directes commençant par SELECT, UPDATE, INSERT, DELETE ou MERGE sont refusées par ExecuteQueryAsync.
    /// </summary>
    public class SqlManager
    {
        // Manageurs
        private EventLogger _eventLogger = new EventLogger("");
        private ExceptionLogger _exceptionLogger = new ExceptionLogger("");

        // Informations de connexion au serveur SQL
        private SqlConnectionOptions _dataConnection;
        private SqlConnection _sqlConnection;

        // File de requête en attente du client
        private Queue<QueryStore> _queryStore;
        private readonly string _pendingQueriesFilePath;

        // Gère le thread de connexion
        private CancellationTokenSource _cancellationTokenSource;

        private bool _isConnected = false;
        private int _attempt = 0;
        private bool _watchConnection = false;
        /// <summary>
        /// Serialises ExecuteConnectedAsync and ExecuteInTransactionAsync against each other. The
        /// other query methods do not wait on it.
        /// </summary>
        private readonly SemaphoreSlim transactionGate = new(1, 1);

        /// <summary>
        /// Exécute une opération sur la connexion ouverte, une seule opération à la fois.
        /// </summary>
        /// <param name="operation">Opération SQL à exécuter. La connexion reçue doit être ouverte.</param>
        /// <param name="cancellationToken">Jeton d'annulation optionnel.</param>
        public async Task ExecuteConnectedAsync(Func<SqlConnection, CancellationToken, Task> operation, CancellationToken cancellationToken = default)
        {
            if (operation == null) { throw new ArgumentNullException(nameof(operation)); }
            // WaitAsync sits before the try, so a cancellation while waiting throws without
            // releasing a slot that was never taken.
            await transactionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked after taking the gate, so the state is read just before the operation
                // runs.
                if (_sqlConnection == null || _sqlConnection.State != ConnectionState.Open) { throw new InvalidOperationException("La connexion SQL doit être ouverte."); }
                await operation(_sqlConnection, cancellationToken).ConfigureAwait(false);
            }
            finally { transactionGate.Release(); }
        }

        /// <summary>
        /// Démarre la connexion
        /// </summary>
        public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
        {
            // Cancellation is rethrown as it is. Every other failure is logged and reported as
            // false.
            cancellationToken.ThrowIfCancellationRequested();

            try { return await ConnectOrThrowAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _exceptionLogger.LogException(ex); return false; }
        }

        /// <summary>
        /// Démarre la connexion et propage tout échec de connexion ou d'initialisation nécessaire à son utilisation.
        /// </summary>
        /// <param name="cancellationToken">Jeton d'annulation optionnel.</param>
        /// <returns>True lorsque la connexion est ouverte.</returns>
        /// <exception cref="InvalidOperationException">Opération impossible dans l'état actuel.</exception>
        /// <exception cref="OperationCanceledException">Annulation demandée par le caller.</exception>
        public async Task<bool> ConnectOrThrowAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // An already open connection is reused as it is, and no new handlers are attached.
                if (_sqlConnection != null && _sqlConnection.State == ConnectionState.Open)
                {
                    IsConnected = true;
                    return IsConnected;
                }

                // Any previous connection is disposed before it is replaced, which releases its
                // handlers.
                _sqlConnection?.Dispose();
                _sqlConnection = null;
                _sqlConnection = new SqlConnection(_dataConnection.ToString());

                // Define events
                _sqlConnection.StateChange += (sender, args) => ConnectionStatusChanged?.Invoke(this, args);
                _sqlConnection.InfoMessage += (sender, args) => InfosChanged?.Invoke(this, args);
                // Handlers are attached before OpenAsync, so the Open state change reaches
                // UpdateStatus. UpdateStatus sets IsConnected, which runs the pending queue as
                // part of the open.
                _sqlConnection.StateChange += UpdateStatus;

                await _sqlConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // By now UpdateStatus has normally set the value already. This line covers the
                // case where the state is not Open.
                IsConnected = _sqlConnection.State == ConnectionState.Open;
                return IsConnected;
            }
            catch (Exception ex)
            {
                // The field is cleared before Dispose, so a failing Dispose cannot leave a
                // half-disposed connection in use.
                var connection = _sqlConnection;
                _sqlConnection = null;
                // Cleanup and notification failures are attached to the original exception's Data,
                // so the rethrow below still reports the connection failure.
                try { connection?.Dispose(); }
                catch (Exception disposeEx) { ex.Data["CoreToolKit.ConnectionCleanupError"] = disposeEx; }

                // The setter logs, so it can throw and is guarded as well.
                try { IsConnected = false; }
                catch (Exception stateEx) { ex.Data["CoreToolKit.ConnectionStateNotificationError"] = stateEx; }

                throw;
            }
        }

        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                // Only a real transition logs and acts. Repeated assignments of the same value,
                // such as the monitor setting true every 5 seconds, do nothing.
                if (_isConnected != value)
                {
                    _isConnected = value;
                    if (_isConnected)
                    {
                        _eventLogger.LogEvent("Connexion restaurée.");
                        // Runs on the thread that changed the state. That may be the monitoring
                        // task, a StateChange callback or a caller of Connect.
                        ExecutePendingQueries();
                    }
                    else { _eventLogger.LogEvent("Connexion perdue."); }
                }
            }
        }

        /// <summary>
        /// Dictionaire contenant las requêtes utilisé et stocké pour le client.
        /// </summary>
        public Dictionary<string, string> Queries { get; private set; }

        /// <summary>
        /// Options de connexion. La copie retournée ne contient pas le mot de passe.
        /// </summary>
        public SqlConnectionOptions DataConnection
        {
            // Returns a fresh copy with Password blank, so edits to the returned object do not
            // change the stored options.
            get => new SqlConnectionOptions()
            {
                ConnectTimeout = _dataConnection.ConnectTimeout,
                Database = _dataConnection.Database,
                IntegratedSecurity = _dataConnection.IntegratedSecurity,
                Encrypt = _dataConnection.Encrypt,
                TrustServerCertificate = _dataConnection.TrustServerCertificate,
                Password = "",
                Server = _dataConnection.Server,
                UserId = _dataConnection.UserId
            };
            // The setter keeps the given instance itself. It is used the next time a connection is
            // built, not by the current one.
            set => _dataConnection = value;
        }

        // Constructeur pour instancier la classe
        public SqlManager(string connectionString, string pendingQueriesFilePath, bool watchConnection = false)
        {
            _dataConnection = new();
            _dataConnection.Parse(connectionString);
            _queryStore = new(); ;
            _pendingQueriesFilePath = pendingQueriesFilePath;
            Queries = new();
            _cancellationTokenSource = new();
            InitData(pendingQueriesFilePath, watchConnection);
        }

        /// <summary>
        /// Constructeur pour instancier la classe
        /// </summary>
        public SqlManager(SqlConnectionOptions dataConnection, string pendingQueriesFilePath,
            bool watchConnection = false)
        {
            _dataConnection = dataConnection;
            _queryStore = new();
            _pendingQueriesFilePath = pendingQueriesFilePath;
            Queries = new();
            _cancellationTokenSource = new();
            InitData(pendingQueriesFilePath, watchConnection);
        }

        private void InitData(string pendingQueriesFilePath, bool watchConnection)
        {
            // Init Pending querys
            if (File.Exists(pendingQueriesFilePath)) { LoadPendingQueries(); }

            WatchConnection = watchConnection;

            // The connection is created closed and without UpdateStatus. Connect and
            // ConnectOrThrowAsync both replace it on first use because it is not Open.
            _sqlConnection = new(_dataConnection.ToString());

            // Declaration d'un event
            _sqlConnection.StateChange += (object s, StateChangeEventArgs e) =>
            {
                ConnectionStatusChanged?.Invoke(this, e);
            };
            _sqlConnection.InfoMessage += (object s, SqlInfoMessageEventArgs e) =>
            {
                InfosChanged?.Invoke(this, e);
            };
        }

        /// <summary>
        /// Stops the monitoring loop and closes the connection if it is still open.
        /// </summary>
        ~SqlManager()
        {
            StopConnectionMonitoring(); //Stop connection h-b
            Disconnect();
        }

        /// <summary>
        /// Démarrer la connexion
        /// </summary>
        public void Connect()
        {
            try
            {
                // Only a missing or Closed connection is rebuilt. In any other state the method
                // does nothing.
                if (_sqlConnection == null ||
                    _sqlConnection.State == ConnectionState.Closed)
                {
                    // Instancier la connexion avec les données reçu par la propriété publique
                    _sqlConnection = new(_dataConnection.ToString());

                    // Declaration d'un event
                    _sqlConnection.StateChange += (object s, StateChangeEventArgs e) =>
                    {
                        ConnectionStatusChanged?.Invoke(this, e);
                    };
                    _sqlConnection.InfoMessage += (object s, SqlInfoMessageEventArgs e) =>
                    {
                        InfosChanged?.Invoke(this, e);
                    };

                    _sqlConnection.Open();
                    // This assignment already runs ExecutePendingQueries through the setter. The
                    // explicit call below then finds the queue empty, unless the connection
                    // dropped in the meantime.
                    IsConnected = true;
                    // UpdateStatus is attached after Open, which is why IsConnected is set by hand
                    // just above. From here on, later state changes update it.
                    _sqlConnection.StateChange += UpdateStatus;

                    _eventLogger.LogEvent("Connexion au serveur SQL réussie.");

                    ExecutePendingQueries(); // Execution des requêtes en attente
                }
            }
            catch (Exception ex)
            {
                IsConnected = false;
                _exceptionLogger.LogException(ex);
            }
        }
        /// <summary>
        /// Arrêter la connexion
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (_sqlConnection != null && _sqlConnection.State == ConnectionState.Open)
                {
                    _sqlConnection.Close();
                    IsConnected = false;
                    // Detached after Close, so the Closed state change raised by Close still
                    // reaches UpdateStatus.
                    _sqlConnection.StateChange -= UpdateStatus;

                    _eventLogger.LogEvent("Connexion au serveur SQL fermée.");
                }
            }
            catch (Exception ex) { _exceptionLogger.LogException(ex); }
        }

        /// <summary>
        /// Callback function pour l'evento StateChange. This function is declaired in connect function.
        /// </summary>
        private void UpdateStatus(object sender, StateChangeEventArgs e)
        {
            // Any state other than Open, including Connecting, counts as disconnected.
            IsConnected = e.CurrentState == ConnectionState.Open;
        }

        public IEnumerable<QueryStore> GetQueries()
        {
            // Returns the live queue, not a copy. Enumerating it while a replay dequeues or
            // enqueues throws InvalidOperationException.
            return _queryStore;
        }

        /// <summary>
        /// Exécuter une requête non bloquante sur un connecteur SQL.
        /// </summary>
        public async Task<object> ExecuteQueryAsync(string query, bool storeOnFailure = false)
        {
            try
            {
                // Use of direct injection guard
                if (query.StartsWith("SELECT") ||
                    query.StartsWith("UPDATE") ||
                    query.StartsWith("INSERT") ||
                    query.StartsWith("DELETE") ||
                    query.StartsWith("MERGE"))
                {
                    throw new InvalidOperationException("L'injection directe de données SQL n'est pas autorisé.");
                }
                // Secure way to call SQL query
                if (_sqlConnection != null && _sqlConnection.State == ConnectionState.Open)
                {
                    using (SqlCommand command = new SqlCommand(query, _sqlConnection))
                    {
                        // ExecuteScalarAsync returns only the first column of the first row.
                        object rst = await command.ExecuteScalarAsync();
                        _eventLogger.LogEvent("Requête exécutée avec succès.");
                        return rst;
                    }
                }
                // Fail -->
                throw new InvalidOperationException("Pas de connexion disponible.");
            }
            catch (Exception ex)
            {
                _exceptionLogger.LogException(ex);
                // Any failure, including a refused statement or no connection, returns null. That
                // is the same value as a query that returns no row.
                return null;
            }
        }

        /// <summary>
        /// Exécuter une requête non bloquante sur un connecteur SQL et retourner la rangée via un dictionaire(Key list).
        /// </summary>
        public async Task<List<Dictionary<string, object?>>> SelectAsync(string query)
        {
            // On any failure the error is logged and an empty list is returned, the same result as
            // a query with no rows.
            try
            {
                using (SqlCommand command = new SqlCommand(query, _sqlConnection))
                {
                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        var result = new List<Dictionary<string, object?>>();

                        while (reader.Read())
                        {
                            var row = new Dictionary<string, object?>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // GetValue returns DBNull.Value for SQL NULL, so NULL columns hold
                                // DBNull.Value rather than null. If two columns share a name, the
                                // later one overwrites the earlier.
                                row[reader.GetName(i)] = reader.GetValue(i);
                            }
                            result.Add(row);
                        }
                        return result;
                    }
                }
            }
            catch (Exception ex) { _exceptionLogger.LogException(ex); return new(); }
        }

        /// <summary>
        /// Exécuter une requête non bloquante sur un connecteur SQL et retourner la rangée via un dictionaire(Key list).
        /// </summary>
        public async Task<List<Dictionary<string, object?>>> SelectAsync(string dataBase, string tableName, Dictionary<string, object> conditionValue, string[] optConditionLogic = null)
        {
            string query = "SELECT * FROM " + QuoteIdentifier(dataBase) + ".dbo." + QuoteIdentifier(tableName) + " ";
            query += Where(conditionValue, optConditionLogic);
            try
            {
                // Sécurisation de la query
                using (SqlCommand command = new SqlCommand(query, _sqlConnection))
                {
                    // Injecter les valeurs de façon Sécuritaire - (Antie Virus)
                    int conditionIndex = 0;
                    foreach (var condition in conditionValue)
                    {
                        // Parameters are added in the same enumeration order that Where used to
                        // number @w0, @w1…
                        command.Parameters.AddWithValue("@w" + conditionIndex++, condition.Value ?? DBNull.Value);
                    }
                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        var result = new List<Dictionary<string, object?>>();

                        while (reader.Read())
                        {
                            var row = new Dictionary<string, object?>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                row[reader.GetName(i)] = reader.GetValue(i);
                            }
                            result.Add(row);
                        }
                        return result;
                    }
                }
            }
            catch (Exception ex) { _exceptionLogger.LogException(ex); return new(); }
        }

        /// <summary>
        /// Exécuter une requête non bloquante sur un connecteur SQL.
        /// </summary>
        public async Task<int> UpdateAsync(string dataBase, string tableName, Dictionary<string, object> conditionValue, Dictionary<string, object> newValue, string[] optConditionLogic = null, bool storeOnFailure = false)
        {
            string query = "UPDATE " + QuoteIdentifier(dataBase) + ".dbo." + QuoteIdentifier(tableName) + " SET ";
            int setIndex = 0;
            foreach (var value in newValue) { query += QuoteIdentifier(value.Key) + " = @v" + setIndex++ + ","; }
            // Drops the trailing comma of the SET list. Example: {x:1, y:2} gives "SET [x] =
            // @v0,[y] = @v1".
            query = query.Remove(query.Length - 1) + " " + Where(conditionValue, optConditionLogic);
            try
            {
                // Sécurisation de la query
                if (_sqlConnection != null && _sqlConnection.State == ConnectionState.Open)
                {
                    using (SqlCommand command = new SqlCommand(query, _sqlConnection))
                    {
                        // Injecter les valeurs de façon Sécuritaire - (Antie Virus)
                        int valueIndex = 0;
                        foreach (var value in newValue)
                        {
                            // Values use the @v prefix and conditions the @w prefix, so both sets
                            // can start at 0 without clashing. Null values become DBNull, so the
                            // server receives NULL.
                            command.Parameters.AddWithValue("@v" + valueIndex++, value.Value ?? DBNull.Value);
                        }
                        int conditionIndex = 0;
                        foreach (var condition in conditionValue)
                        {
                            command.Parameters.AddWithValue("@w" + conditionIndex++, condition.Value ?? DBNull.Value);
                        }

                        return await command.ExecuteNonQueryAsync(); ;
                    }
                }
                // Fail -->
                throw new InvalidOperationException("Pas de connexion disponible.");

            }
            catch (Exception ex)
            {
                _exceptionLogger.LogException(ex);
                // The queued entry keeps the built SQL text, but replay only uses its leading
                // keyword and rebuilds the statement from the dictionaries.
                if (storeOnFailure) { AddQueryToQueue(query, dataBase, tableName, conditionValue, newValue, optConditionLogic, _attempt); }
                return 0;
            }
        }

        /// <summary>
        /// Exécuter une requête non bloquante sur un connecteur SQL.
        /// </summary>
        public async Task<int> InsertAsync(string dataBase, string tableName, Dictionary<string, object> values, bool storeOnFailure = false)
        {
            string columns = string.Join(", ", values.Keys.Select(QuoteIdentifier));
            // The column list and the parameter list both follow the order of values.Keys, so
            // column i receives @v{i}.
            string parameters = string.Join(", ", values.Keys.Select((key, i) => "@v" + i));

            string query = $"INSERT INTO {QuoteIdentifier(dataBase)}.dbo.{QuoteIdentifier(tableName)} ({columns}) VALUES ({parameters})";

            try
            {
                // Sécurisation de la requête + ajout d'un paramètre éventuel
                using (SqlCommand command = new SqlCommand(query, _sqlConnection))
                {
                    int valueIndex = 0;
                    foreach (var value in values)
                    {
                        command.Parameters.AddWithValue("@v" + valueIndex++, value.Value ?? DBNull.Value);
                    }
                    return await command.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                _exceptionLogger.LogException(ex);
                // Insert values are stored in the ConditionValue slot, and the replay reads them
                // back from there.
                if (storeOnFailure) { AddQueryToQueue(query, dataBase, tableName, values, null, null, _attempt); }
                return 0;
            }
        }

        /// <summary>
        /// Exécuter une requête non bloquante sur un connecteur SQL.
        /// </summary>
        public async Task<int> DeleteAsync(string dataBase, string tableName, Dictionary<string, object> conditionValue, string[] optConditionLogic = null, bool storeOnFailure = false)
        {
            string query = "DELETE FROM " + QuoteIdentifier(dataBase) + ".dbo." + QuoteIdentifier(tableName) + " ";
            query += Where(conditionValue, optConditionLogic);
            try
            {
                // Sécurisation de la query
                using (SqlCommand command = new SqlCommand(query, _sqlConnection))
                {
                    // Injecter les valeurs de façon Sécuritaire - (Antie Virus)
                    int conditionIndex = 0;
                    foreach (var condition in conditionValue)
                    {
                        command.Parameters.AddWithValue("@w" + conditionIndex++, condition.Value ?? DBNull.Value);
                    }

                    return await command.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                _exceptionLogger.LogException(ex);
                if (storeOnFailure) { AddQueryToQueue(query, dataBase, tableName, conditionValue, null, optConditionLogic, _attempt); }
                return 0;
            }
        }

        /// <summary>
        ///  Exécuter une requête non bloquante sur un connecteur SQL.
        /// </summary>
        public async Task<int> MergeAsync(string dataBase, string tableName, Dictionary<string, object> values, string keyColumn, bool storeOnFailure = false)
        {
            // These argument checks sit outside the try, so they throw to the caller instead of
            // being logged and queued.
            if (values == null || values.Count == 0) throw new ArgumentException("No values provided", nameof(values));
            if (!values.ContainsKey(keyColumn)) throw new ArgumentException("Primary key missing in values", nameof(keyColumn));

            // Construction dynamique des colonnes et paramètres
            List<string> keys = values.Keys.ToList();
            // The key column also appears in UPDATE SET, where it is set to the value it was
            // matched on.
            string updateQuery = string.Join(", ", keys.Select((key, i) => $"{QuoteIdentifier(key)} = @v{i}"));
            string insertColumns = string.Join(", ", keys.Select(QuoteIdentifier));
            string insertParams = string.Join(", ", keys.Select((key, i) => $"@v{i}"));
            string keyIdentifier = QuoteIdentifier(keyColumn);
            // The key value travels as the same @v parameter used in the column list. Example:
            // keys [id, name] with keyColumn "id" give keyParam "@v0", so USING selects @v0 AS
            // [id].
            string keyParam = "@v" + keys.IndexOf(keyColumn);

            string query = $@"
                            MERGE INTO {QuoteIdentifier(dataBase)}.dbo.{QuoteIdentifier(tableName)} AS target
                            USING (SELECT {keyParam} AS {keyIdentifier}) AS source
                            ON target.{keyIdentifier} = source.{keyIdentifier}
                            WHEN MATCHED THEN
                                UPDATE SET {updateQuery}
                            WHEN NOT MATCHED THEN
                                INSERT ({insertColumns}) VALUES ({insertParams});
                        ";

            try
            {
                if (_sqlConnection != null && _sqlConnection.State == ConnectionState.Open)
                {
                    using (SqlCommand command = new SqlCommand(query, _sqlConnection))
                    {
                        // The value is in seconds.
                        command.CommandTimeout = 30; // Timeout pour les opérations longues

                        // Ajouter les paramètres
                        for (int i = 0; i < keys.Count; i++)
                        {
                            command.Parameters.AddWithValue("@v" + i, values[keys[i]] ?? DBNull.Value);
                        }

                        return await command.ExecuteNonQueryAsync(); ;
                    }
                }

                // Fail -->
                throw new InvalidOperationException("Pas de connexion disponible.");
            }
            catch (Exception ex)
            {
                _exceptionLogger.LogException(ex);
                // The key column travels in the OptConditionLogic slot so that the replay can rebuild the MERGE.
                if (storeOnFailure) { AddQueryToQueue(query, dataBase, tableName, null, values, new[] { keyColumn }, _attempt); }
                return 0;
            }
        }

        /// <summary>
        /// Permet de créer une compte db SQL avec un accès a une base de donnée si le compte n'existe pas deja.
        /// </summary>
        public async Task<bool> CreateLoginAndUserAsync(string loginName, string password, string databaseName, string role = "db_datareader")
        {
            try
            {
                // Créer le compte SQL
                string createLoginSql = "IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = @LoginName) " +
                               "BEGIN " +
                               "CREATE LOGIN [" + EscapeIdentifier(loginName) + "] WITH PASSWORD = '" + EscapeLiteral(password) + "'; " +
                               "END";

                if (_sqlConnection != null && _sqlConnection.State == ConnectionState.Open)
                {
                    using (SqlCommand command = new SqlCommand(createLoginSql, _sqlConnection))
                    {
                        // The existence check takes the name as a parameter, while CREATE LOGIN
                        // takes it as a bracketed identifier.
                        command.Parameters.AddWithValue("@LoginName", loginName);
                        await command.ExecuteNonQueryAsync();
                    }

                    // Créer l'utilisateur dans la base de données et lui attribuer un rôle
                    createLoginSql = "USE [" + EscapeIdentifier(databaseName) + "]; " +
                                    "IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = @LoginName) " +
                                    "BEGIN " +
                                        "CREATE USER [" + EscapeIdentifier(loginName) + "] FOR LOGIN [" + EscapeIdentifier(loginName) + "]; " +
                                        "ALTER ROLE [" + EscapeIdentifier(role) + "] ADD MEMBER [" + EscapeIdentifier(loginName) + "]; " +
                                    "END";

                    // USE switches the database of the shared connection for the rest of its
                    // session. The CRUD methods name the database in every statement. The role is
                    // granted only when the user is newly created.
                    using (SqlCommand command = new SqlCommand(createLoginSql, _sqlConnection))
                    {
                        command.Parameters.AddWithValue("@LoginName", loginName);
                        await command.ExecuteNonQueryAsync();
                    }
                    return true;
                }
                // Fail -->
                throw new InvalidOperationException("Pas de connexion disponible.");
            }
            catch (Exception ex) { _exceptionLogger.LogException(ex); return false; }
        }

        /// <summary>
        /// Permet de supprimer un compte SQL s'il existe
        /// </summary>
        public async Task<bool> DeleteUserAsync(string loginName)
        {
            try
            {
                string dropLoginSql = "DROP LOGIN IF EXISTS [" + EscapeIdentifier(loginName) + "]; " +
                                      "DROP USER IF EXISTS [" + EscapeIdentifier(loginName) + "];";

                // Both drops run in the current database of the shared connection, which an
                // earlier USE may have changed.
                if (_sqlConnection != null && _sqlConnection.State == ConnectionState.Open)
                {
                    using (SqlCommand command = new SqlCommand(dropLoginSql, _sqlConnection))
                    {
                        await command.ExecuteNonQueryAsync();
                    }
                    return true;
                }
                // Fail -->
                throw new InvalidOperationException("Pas de connexion disponible.");
            }
            catch (Exception ex) { _exceptionLogger.LogException(ex); return false; }
        }

        /// <summary>
        /// Permet de modifier le mot de passe d'un compte SQL
        /// </summary>
        public async Task<bool> ChangeUserPasswordAsync(string loginName, string newPassword)
        {
            try
            {
                // Single quotes in the password are doubled so it stays inside the literal.
                string alterLoginSql = "ALTER LOGIN [" + EscapeIdentifier(loginName) + "] WITH PASSWORD = '" + EscapeLiteral(newPassword) + "';";

                if (_sqlConnection != null && _sqlConnection.State == ConnectionState.Open)
                {
                    using (SqlCommand command = new SqlCommand(alterLoginSql, _sqlConnection))
                    {
                        await command.ExecuteNonQueryAsync();
                    }
                    return true;
                }
                // Fail -->
                throw new InvalidOperationException("Pas de connexion disponible.");
            }
            catch (Exception ex) { _exceptionLogger.LogException(ex); return false; }
        }


        /// <summary>
        /// Permet de modifier le rôle d'un compte SQL dans une base de donnée
        /// </summary>
        public async Task<bool> UpdateUserRoleAsync(string loginName, string databaseName, string newRole)
        {
            try
            {
                // After this runs, the shared connection is also left on databaseName.
                string alterLoginSql = "USE [" + EscapeIdentifier(databaseName) + "]; " +
                                       "ALTER ROLE [" + EscapeIdentifier(newRole) + "] ADD MEMBER [" + EscapeIdentifier(loginName) + "];";

                if (_sqlConnection != null && _sqlConnection.State == ConnectionState.Open)
                {
                    using (SqlCommand command = new SqlCommand(alterLoginSql, _sqlConnection))
                    {
                        await command.ExecuteNonQueryAsync();
                    }
                    return true;
                }
                // Fail -->
                throw new InvalidOperationException("Pas de connexion disponible.");
            }
            catch (Exception ex) { _exceptionLogger.LogException(ex); return false; }
        }

        // Échappe un nom placé entre crochets
        private static string EscapeIdentifier(string name)
        {
            // Doubling "]" keeps the name inside the brackets. Example: "a]b" becomes "[a]]b]"
            // once quoted.
            return name?.Replace("]", "]]");
        }

        // Place un nom entre crochets
        private static string QuoteIdentifier(string name)
        {
            return "[" + EscapeIdentifier(name) + "]";
        }

        // Échappe une valeur placée entre apostrophes
        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        private void AddQueryToQueue(string query,
            string dataBase, // Avec TableName, base du Dictionary des data
            string tableName,
            Dictionary<string, object> conditionValue,
            Dictionary<string, object> newValue,
            string[] optConditionLogic = null,
            int attempt = 0)
        {
            // Mettre la querry dans la file d'attente si non réussit
            _queryStore.Enqueue(new()
            {
                Query = query,
                DataBase = dataBase,
                TableName = tableName,
                ConditionValue = conditionValue,
                NewValue = newValue,
                OptConditionLogic = optConditionLogic,
                Attempt = attempt
            });
            _attempt = 0;
            // Every enqueue rewrites the whole file, so the queued write is already on disk if the
            // process stops afterwards.
            SavePendingQueries();
        }

        /// <summary>
        /// Replays queued writes in FIFO order and blocks on each one with Wait(). It runs
        /// synchronously from the IsConnected setter whenever the state turns to connected, so
        /// whatever caused that transition waits for the whole replay.
        /// </summary>
        private void ExecutePendingQueries()
        {
            if (_queryStore.Count > 0)
            {
                _eventLogger.LogEvent("Des requêtes en attente d'exécution ont été détecté." +
                    Environment.NewLine + "L'exécution des requêtes en attente va commencer.");
                // The loop stops as soon as the connection leaves Open, and after one pass over
                // what was queued, so an entry that fails again waits for the next reconnection.
                int pending = _queryStore.Count;
                while (pending-- > 0 && _queryStore.Any() && (_sqlConnection != null && _sqlConnection.State == ConnectionState.Open))
                {
                    // Only the leading keyword of the stored query text decides which method
                    // replays it. The SQL is rebuilt from the stored database, table and
                    // dictionaries.
                    QueryStore datas = _queryStore.Dequeue();

                    try
                    {
                        // The stored attempt count plus this one is placed in _attempt so that a
                        // write method that fails again re-queues the item with that count.
                        // AddQueryToQueue puts _attempt back to 0 afterwards.
                        _attempt = datas.Attempt + 1;
                        // Les données ont déjà siffisament été analysé pour sauvegarder la query. Pas a repasser par les protections des queries
                        if (datas.Query.StartsWith("SELECT")) { SelectAsync(datas.DataBase, datas.TableName, datas.ConditionValue, datas.OptConditionLogic).Wait(); }
                        if (datas.Query.StartsWith("UPDATE")) { UpdateAsync(datas.DataBase, datas.TableName, datas.ConditionValue, datas.NewValue, datas.OptConditionLogic, true).Wait(); }
                        // Insert values are stored in the ConditionValue slot when they are queued
                        // (see InsertAsync), so the replay reads them from there and not from
                        // NewValue.
                        if (datas.Query.StartsWith("INSERT")) { InsertAsync(datas.DataBase, datas.TableName, datas.ConditionValue, true).Wait(); }
                        if (datas.Query.StartsWith("DELETE")) { DeleteAsync(datas.DataBase, datas.TableName, datas.ConditionValue, datas.OptConditionLogic, true).Wait(); }
                        if (datas.Query.TrimStart().StartsWith("MERGE")) { MergeAsync(datas.DataBase, datas.TableName, datas.NewValue, datas.OptConditionLogic[0], true).Wait(); }
                    }
                    catch (Exception ex) { _exceptionLogger.LogException(ex); _queryStore.Enqueue(datas); break; }
                }

                // The file is rewritten after the loop so it matches what is still queued.
                SavePendingQueries(); // Sauvegarde
            }
        }

        private string Where(Dictionary<string, object> conditionValue, string[] optConditionLogic = null)
        {
            string where = "WHERE ";

            // les optionels logics ont une progression différente, et pour prendre en charge cette différence,
            // exécuté la progression dans le boucle optionnel
            if (optConditionLogic != null)
            {
                // Each condition is followed by its own connector from optConditionLogic, so the
                // array needs at least as many entries as the dictionary. Example: {a:1, b:2} with
                // ["OR","AND"] gives "WHERE [a] = @w0 OR [b] = @w1 AND ", which is trimmed to
                // "WHERE [a] = @w0 OR [b] = @w1 ".
                for (int i = 0; i < conditionValue.Count; i++)
                {
                    where += QuoteIdentifier(conditionValue.ElementAt(i).Key) + " = @w" + i + " " + optConditionLogic[i] + " ";
                }

                // Only the connector after the last condition is removed: one trailing AND or OR,
                // whichever ends the text.
                if (where.EndsWith("AND ")) { where = where.Substring(0, where.Length - "AND ".Length); }
                if (where.EndsWith("OR ")) { where = where.Substring(0, where.Length - "OR ".Length); }
            }
            else
            {
                int conditionIndex = 0;
                foreach (var condition in conditionValue)
                {
                    where += QuoteIdentifier(condition.Key) + " = @w" + conditionIndex++ + " AND ";
                }
                // Example: {a:1, b:2} gives "WHERE [a] = @w0 AND [b] = @w1 ".
                if (where.EndsWith("AND ")) { where = where.Substring(0, where.Length - "AND ".Length); }
            }
            return where;
        }

        /// <summary>
        /// One entry of the pending queue, saved to and loaded from the JSON file. Replay uses
        /// Query only for its leading keyword and rebuilds the statement from the other fields.
        /// </summary>
        [Serializable]
        public class QueryStore
        {
            public string Query { get; set; }
            public string DataBase { get; set; }
            public string TableName { get; set; }
            public Dictionary<string, object> ConditionValue { get; set; }
            public Dictionary<string, object> NewValue { get; set; }
            public string[] OptConditionLogic { get; set; }
            public int Attempt { get; set; }
        }

        public void ClearPendingQueries()
        {
            _queryStore.Clear();
            SavePendingQueries();
        }

        private void SavePendingQueries()
        {
            try
            {
                if (!string.IsNullOrEmpty(Path.GetDirectoryName(_pendingQueriesFilePath)) && !Directory.Exists(Path.GetDirectoryName(_pendingQueriesFilePath))) { Directory.CreateDirectory(Path.GetDirectoryName(_pendingQueriesFilePath)); }

                // Overwrites the file with the whole current queue. After ClearPendingQueries it
                // holds an empty queue.
                File.WriteAllText(_pendingQueriesFilePath, Serializer.SerializeJson(_queryStore));
                _eventLogger.LogEvent("Requêtes en attente sauvegardées.");
            }
            catch (Exception ex) { _exceptionLogger.LogException(ex); }
        }

        private void LoadPendingQueries()
        {
            try
            {
                if (File.Exists(_pendingQueriesFilePath))
                {
                    Queue<QueryStore> queryStore = Serializer.DeserializeJson<Queue<QueryStore>>(File.ReadAllText(_pendingQueriesFilePath));
                    // Loaded entries are appended after anything already queued.
                    if (queryStore != null) { foreach (QueryStore qstr in queryStore) { _queryStore.Enqueue(qstr); } }
                    _eventLogger.LogEvent("Requêtes en attente chargées.");
                }
            }
            catch (Exception ex) { _exceptionLogger.LogException(ex); }
        }

        private void StartConnectionMonitoring()
        {
            // A monitor stopped before gets a fresh token, or it would end at once.
            if (_cancellationTokenSource.IsCancellationRequested) { _cancellationTokenSource = new(); }
            Task.Run(async () =>
            {
                // Polls every 5 seconds. A Closed or missing connection triggers Connect, and any
                // other state is reported as connected.
                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    try
                    {
                        if (_sqlConnection == null || _sqlConnection.State == ConnectionState.Closed)
                        {
                            IsConnected = false;
                            Connect();
                        }
                        else { IsConnected = true; }
                    }
                    catch { IsConnected = false; }
                    // Cancelling the token ends the wait with an OperationCanceledException, which
                    // ends the loop.
                    await Task.Delay(5000, _cancellationTokenSource.Token); // Vérification toutes les 5 sec
                }
            }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Permet de stopper le monitoring en cas d'erreure.
        /// </summary>
        public void StopConnectionMonitoring()
        {
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Active ou désactive la surveillance de la connexion. En cas de perte, le programme tente de se reconnecter au serveur.
        /// </summary>
        public bool WatchConnection
        {
            get => _watchConnection;
            set
            {
                if (value != _watchConnection)
                {
                    _watchConnection = value;
                    if (_watchConnection) { StartConnectionMonitoring(); }
                    else { StopConnectionMonitoring(); }
                }
            }
        }

        /// <summary>
        /// Delegate which store SqlManager connection status.
        /// </summary>
        public delegate void ConnectionStatusChangedEventHandler(object sender, StateChangeEventArgs e);

        /// <summary>
        /// Event updated when connection status change
        /// </summary>
        public event ConnectionStatusChangedEventHandler ConnectionStatusChanged;

        /// <summary>
        ///  Delegate which store SqlServer informations messages.
        /// </summary>
        public delegate void InfosChangedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Event updated upon SqlServer data update
        /// </summary>
        public event InfosChangedEventHandler InfosChanged;

        /// <summary>
        /// Exécute une opération dans une transaction gérée.
        /// </summary>
        /// <param name="operation">Opération SQL à exécuter dans la transaction.</param>
        /// <param name="cancellationToken">Jeton d'annulation optionnel.</param>
        public async Task ExecuteInTransactionAsync(Func<SqlConnection, SqlTransaction, CancellationToken, Task> operation, CancellationToken cancellationToken = default)
        {
            if (operation == null) { throw new ArgumentNullException(nameof(operation)); }
            await transactionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_sqlConnection == null || _sqlConnection.State != ConnectionState.Open) { throw new InvalidOperationException("La connexion SQL doit être ouverte."); }
                using var transaction = _sqlConnection.BeginTransaction();
                try
                {
                    await operation(_sqlConnection, transaction, cancellationToken).ConfigureAwait(false);
                    // Checked after the operation, so a cancellation during it leads to rollback
                    // instead of commit.
                    cancellationToken.ThrowIfCancellationRequested();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // A failing Commit also lands here. A transaction that has already completed
                    // or been ended by the server has no Connection, and Rollback on it would
                    // throw. In that case the original exception is rethrown alone.
                    try { if (transaction.Connection != null) { transaction.Rollback(); } }
                    catch (Exception rollbackEx) { throw new AggregateException("Échec de l'opération et de son annulation.", ex, rollbackEx); }
                    // Rethrowing this way keeps the original stack trace.
                    throw;
                }
            }
            finally { transactionGate.Release(); }
        }
    }
}
