/*
 * Runs a Windows service that periodically synchronizes tables of a local Firebird database with a
 * remote sync web service. A background thread repeats a cycle. It fetches the configuration and
 * the server time, opens one Firebird connection, and then handles each configured table in one
 * direction. For downloads it pages server rows into local inserts and updates; for uploads it
 * pages locally changed rows to the server and writes the returned references back locally. The
 * fields _localTime, _remoteTime, _lastLocalSync and _lastRemoteSync are shared by every step:
 * each cycle covers changes from the last sync times up to the times captured at its start, and
 * the last sync times move to this cycle's times only after every table was processed without an
 * exception. ConfigDownload must run before the table methods because it sets the cycle times and
 * the table list they use.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using FirebirdSql.Data.FirebirdClient;
using NLog;
using SyncClientService.Helpers;
using SyncClientService.SyncService;

namespace SyncClientService
{
    public partial class SyncClient : ServiceBase
    {
        /// <summary>
        /// Pause between cycles in milliseconds (one minute). It is used until the server supplies
        /// SyncSleep, and again after the server returns a config error.
        /// </summary>
        private const int DefaultSleepTimeout = 60000;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Cleared by OnStop; the worker checks it at the top of each cycle and every 500 ms while
        /// waiting.
        /// </summary>
        private bool _runThread = true;
        private Thread _syncThread;
        private int _sleepTimeout = DefaultSleepTimeout;
        private string _user;
        private string _password;
        /// <summary>
        /// Lower bounds of the change windows for local and remote data. Starting at 1900-01-01
        /// means the first cycle takes all older rows, unless ConfigDownload raises these from the
        /// sync times stored on the server.
        /// </summary>
        private DateTime _lastLocalSync = DateTime.Parse("1900-01-01");
        private DateTime _lastRemoteSync = DateTime.Parse("1900-01-01");
        /// <summary>
        /// Upper bounds of the current cycle: _localTime is the local clock read before contacting
        /// the server, and _remoteTime is the server clock reported in the initial config.
        /// </summary>
        private DateTime _localTime;
        private DateTime _remoteTime;
        private const string DecimalSeparator = ".";
        /// <summary>
        /// Table definitions from the full config; null until the first successful
        /// DownloadFullConfig, then kept across cycles.
        /// </summary>
        private List<Table> _config;
        /// <summary>
        /// Firebird block that sets the context variable refupdate to '1' in the USER_TRANSACTION
        /// namespace. It runs first in each write transaction, so database code can read it with
        /// rdb$get_context for the rest of that transaction.
        /// </summary>
        private const string ContextText = "execute block as begin rdb$set_context('USER_TRANSACTION', 'refupdate', '1'); end";

        public SyncClient()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // The worker is a background thread, so it does not keep the process alive; OnStop
            // still joins it to let the current cycle finish.
            _syncThread = new Thread(MainThread) {IsBackground = true};
            _syncThread.Start();
            _logger.Trace("Sync client thread started");
        }

        private void MainThread()
        {
            // Initial delay before the first cycle. This sleep does not check _runThread, so a
            // stop during it waits up to 20 seconds.
            Thread.Sleep(20000);

            while (_runThread)
            {
                // A fresh WCF client is created per cycle, so a channel that faulted in one cycle
                // is never reused.
                var client = new SyncServiceClient();
                
                try
                {
                    // Credentials are reread every cycle and passed with each service call.
                    _user = ConfigurationManager.AppSettings["User"];
                    _password = ConfigurationManager.AppSettings["Password"];

                    // Must run before the table loop, because it sets the cycle's times and, when
                    // needed, the table list.
                    ConfigDownload(client);

                    using (var conn = new FbConnection(ConfigurationManager.ConnectionStrings["FbConnection"].ConnectionString))
                    {
                        conn.Open();
                        foreach (var table in _config)
                        {
                            // Each table moves data in one direction only, chosen by
                            // DownloadToClient.
                            SynchronizeTable sync = table.DownloadToClient ? new SynchronizeTable(DownloadTable) : new SynchronizeTable(UploadTable);
                            sync(client, table, conn);
                        }
                    }

                    // Reached only if every table succeeded; any exception skips it, so the next
                    // cycle covers the same window again.
                    UpdateSyncTimes(client);
                }
                catch (Exception e)
                {
                    // Errors end the cycle but not the thread; the loop waits and tries again next
                    // cycle.
                    _logger.Error(e);
                }
                
                // Closing a faulted WCF channel throws, so a faulted client is aborted instead.
                if (client.State == CommunicationState.Faulted)
                {
                    client.Abort();
                }
                else
                {
                    client.Close();
                }
                
                // Waits in 500 ms steps so a stop is noticed quickly. With _sleepTimeout 60000 the
                // loop runs at most 120 times, and with 0 it does not run at all.
                var timer = 0;
                while (_runThread && timer < _sleepTimeout)
                {
                    Thread.Sleep(500);
                    timer += 500;
                }
            }
        }

        /// <summary>
        /// Captures the cycle's local upper bound first, so local rows changed while the cycle runs
        /// fall into the next cycle's window.
        /// </summary>
        private void ConfigDownload(ISyncService client)
        {
            _localTime = DateTime.Now;

            var config = client.GetInitialConfig(_user, _password);

            // On a server error the pause goes back to the default before throwing, so the retry
            // waits one minute regardless of the last SyncSleep.
            if (!string.IsNullOrEmpty(config.Error))
            {
                _sleepTimeout = DefaultSleepTimeout;
                throw new Exception(config.Error);
            }

            _remoteTime = config.CurrentTime;
            _sleepTimeout = config.SyncSleep;

            // Server-stored sync times can only move the local ones forward. For example, if the
            // field holds 10:00 and the server reports 09:00, 10:00 is kept.
            if (config.ClientSyncTime.HasValue && config.ClientSyncTime > _lastLocalSync)
            {
                _lastLocalSync = config.ClientSyncTime.Value;
            }

            if (config.ServerSyncTime.HasValue && config.ServerSyncTime > _lastRemoteSync)
            {
                _lastRemoteSync = config.ServerSyncTime.Value;
            }

            // The full table list is fetched on the first cycle and whenever the server reports a
            // config change later than the last remote sync; otherwise the cached list is reused.
            if (_config == null || _lastRemoteSync < config.ConfigChanged)
            {
                DownloadFullConfig(client);
                _logger.Trace("Full config downloaded");
            }
        }

        /// <summary>
        /// Replaces the cached table list. On an error the exception is thrown before the
        /// assignment, so any earlier list stays in place.
        /// </summary>
        private void DownloadFullConfig(ISyncService client)
        {
            var config = client.GetFullConfig(_user, _password);
            if (!string.IsNullOrEmpty(config.Error))
            {
                throw new Exception(config.Error);
            }

            _config = config.Tables;
        }

        /// <summary>
        /// Pulls server rows changed between _lastRemoteSync and _remoteTime page by page. Each
        /// page is applied to the local table in one transaction, inserting unknown rows and
        /// updating changed ones.
        /// </summary>
        private void DownloadTable(ISyncService client, Table table, FbConnection conn)
        {
            // These three lists are parallel to table.Columns. Each returned data row holds its
            // values in the same column order, which every index-based lookup below relies on.
            var clientColumns = table.Columns.Select(column => column.ServerName).ToList();
            var binaryColumns = table.Columns.Select(column => column.IsBinary).ToList();
            var uniqueColumns = table.Columns.Select(column => column.IsUnique).ToList();
            
            var request = new ReadRequest
            {
                TableName = table.ServerTableName,
                FromDate = _lastRemoteSync,
                ToDate = _remoteTime,
                MaxRows = table.MaxSyncRows,
                User = _user,
                Password = _password,
                Columns = clientColumns,
                ColumnIsBinary = binaryColumns,
                ColumnIsUnique = uniqueColumns,
                IdColumn = table.ServerTableIdColumn,
                DecimalSeparator = DecimalSeparator
            };

            // Paging continues while the server returns a ToDate; FromDate and FromId are moved
            // past the last row of each page.
            var nextData = true;
            while (nextData)
            {
                var response = client.ReadData(request);
                if (!string.IsNullOrEmpty(response.Error))
                {
                    throw new Exception(response.Error);
                }

                var localColumnList = table.Columns
                    .Select(c => c.ClientName)
                    .ToList();

                // Position of the local external-id column within the row; that column must be
                // among the configured columns for row[indexCol] to address it.
                var indexCol = localColumnList.IndexOf(table.ClientTableExtIdColumn);

                // Loads the existing local record by external id, with every other column, for
                // comparison.
                var selectQuery =
                    $"SELECT {string.Join(", ", localColumnList.Where(n => n != table.ClientTableExtIdColumn))} " +
                    $"FROM {table.ClientTableName} " +
                    $"WHERE {table.ClientTableExtIdColumn} = @{table.ClientTableExtIdColumn}";

                // The MODIFIED < @MODIFIED guard skips any local record modified at or after this
                // cycle's start, so fresh local edits are not overwritten by server data.
                var updateQuery =
                    $"UPDATE {table.ClientTableName} " +
                    $"SET {string.Join(", ", localColumnList.Where(n => n != table.ClientTableExtIdColumn).Select(c => c + " = @" + c))} " +
                    $"WHERE {table.ClientTableExtIdColumn} = @{table.ClientTableExtIdColumn} AND MODIFIED < @MODIFIED";

                // Inserts every configured column, including the external id, with parameters
                // named after the client columns.
                var insertQuery =
                    $"INSERT INTO {table.ClientTableName} ({string.Join(", ", localColumnList)}) " +
                    $"VALUES ({string.Join(", ", table.Columns.Select(c => "@" + c.ClientName))})";

                // Commands are collected first and run later in one transaction, after all reads
                // for the page are done.
                var queries = new List<FbCommand>();

                foreach (var row in response.Data)
                {
                    var recordExists = false;
                    var recordChanged = false;

                    using (var selectCmd = new FbCommand
                    {
                        Connection = conn,
                        CommandText = selectQuery
                    })
                    {
                        _logger.Trace(row[indexCol]);

                        selectCmd.Parameters.Add(new FbParameter(table.ClientTableExtIdColumn, row[indexCol]));
                       
                        using (var dbDataReader = selectCmd.ExecuteReader())
                        {
                            // A record counts as existing only if a row was read and its first
                            // column can be accessed; an InvalidOperationException there is also
                            // treated as not found.
                            recordExists = dbDataReader.Read();

                            try
                            {
                                _ = dbDataReader[0];
                            }
                            catch (InvalidOperationException)
                            {
                                recordExists = false;
                            }

                            if (recordExists)
                            {
                                // Compares every non-id column as a string and stops at the first
                                // difference.
                                foreach (
                                    var name in
                                        localColumnList.Where(n => localColumnList.IndexOf(n) != indexCol))
                                {
                                    var index = localColumnList.IndexOf(name);
                                    var record = dbDataReader[dbDataReader.GetOrdinal(name)];

                                    string localValue;

                                    // For a foreign key the local value is a local id, while the
                                    // server sends the referenced record's external id. The local
                                    // id is therefore translated through the referenced table
                                    // before comparing.
                                    if (row[index] != null && table.Columns[index].IsForeignKey && record != DBNull.Value)
                                    {
                                        using (var clientFkCmd = new FbCommand
                                        {
                                            Connection = conn
                                        })
                                        {
                                            var column = table.Columns[index];

                                            clientFkCmd.CommandText =
                                                $"SELECT {column.ClientFkTableExtId} " +
                                                $"FROM {column.ClientFkTableName} " +
                                                $"WHERE {column.ClientFkTableId} = @{column.ClientFkTableId}";
                                            
                                            clientFkCmd.Parameters.Add(new FbParameter(column.ClientFkTableId, record));

                                            using (var clientFkDataReader = clientFkCmd.ExecuteReader())
                                            {
                                                clientFkDataReader.Read();
                                                localValue = Culture.GetStringOf(clientFkDataReader[clientFkDataReader.GetOrdinal(column.ClientFkTableExtId)]);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        localValue = Culture.GetStringOf(record);
                                    }
                                    
                                    if (row[index] != localValue)
                                    {
                                        recordChanged = true;
                                        break;
                                    }
                                }
                            }                            
                        }
                    }                    

                    // There are three outcomes: existing and equal rows are skipped, existing but
                    // different rows get the update, and missing rows get the insert.
                    if (recordExists && !recordChanged)
                    {
                        continue;
                    }
                    var queryCmd = new FbCommand
                    {
                        Connection = conn
                    };

                    if (recordChanged)
                    {
                        queryCmd.CommandText = updateQuery;
                        queryCmd.Parameters.Add(new FbParameter("MODIFIED", _localTime));
                    }
                    
                    if (!recordExists)
                    {
                        queryCmd.CommandText = insertQuery;
                    }

                    // Every column becomes a parameter; in the update, the external-id parameter
                    // is used only by the WHERE clause.
                    foreach (var name in localColumnList)
                    {
                        var index = localColumnList.IndexOf(name);

                        object value;

                        // Foreign keys are translated the other way here: the server's external id
                        // is looked up in the referenced table to get the local id. If no local
                        // record has that external id, the parameter becomes NULL.
                        if (table.Columns[index].IsForeignKey && row[index] != null)
                        {
                            using (var serverFkCmd = new FbCommand
                            {
                                Connection = conn
                            })
                            {
                                var column = table.Columns[index];

                                serverFkCmd.CommandText =
                                    $"SELECT {column.ClientFkTableId} " +
                                    $"FROM {column.ClientFkTableName} " +
                                    $"WHERE {column.ClientFkTableExtId} = @{column.ClientFkTableExtId}";
                                
                                serverFkCmd.Parameters.Add(new FbParameter(column.ClientFkTableExtId, row[index]));

                                using (var serverFkDataReader = serverFkCmd.ExecuteReader())
                                {
                                    value = serverFkDataReader.Read()
                                        ? serverFkDataReader[serverFkDataReader.GetOrdinal(column.ClientFkTableId)].ToString()
                                        : null;
                                }
                            }
                        }
                        else
                        {
                            // Binary columns arrive as strings and are converted to byte arrays by
                            // Culture.StringToByteArray.
                            value = !binaryColumns[index] 
                                ? row[index]
                                : Culture.StringToByteArray(row[index]);
                        }
                        // Null values are passed as DBNull.Value, which ADO.NET providers write as
                        // SQL NULL.
                        queryCmd.Parameters.Add(value == null 
                            ? new FbParameter(name, DBNull.Value) 
                            : new FbParameter(name, value));
                    }
                    queries.Add(queryCmd);
                    _logger.Trace($"Record {row[indexCol]} updated in table {table.ClientTableName}");
                }

                // All of the page's writes share one transaction that first sets the refupdate
                // context; a failing commit is rolled back and rethrown, which ends the cycle.
                using (var trans = conn.BeginTransaction())
                {
                    using (var ctxCmd = new FbCommand { Connection = conn, Transaction = trans, CommandText = ContextText })
                    {
                        ctxCmd.ExecuteNonQuery();
                    }

                    foreach (var cmd in queries)
                    {
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }

                    try
                    {
                        trans.Commit();
                    }
                    catch
                    {
                        trans.Rollback();
                        throw;
                    }
                }

                // The next page starts where this one ended. FromDate becomes the server's ToDate,
                // and FromId becomes the server id of the last row, found by its position among
                // the server column names. A missing ToDate marks the last page.
                if (response.ToDate.HasValue)
                {
                    request.FromDate = response.ToDate.Value;
                    request.FromId = response.Data.Last()[clientColumns.IndexOf(table.ServerTableIdColumn)];
                }
                else
                {
                    nextData = false;
                }
                _logger.Trace($"{response.Data.Count} records received to table {table.ClientTableName}");
            }
            _logger.Info($"Table {table.ServerTableName} downloaded to table {table.ClientTableName}");
        }

        /// <summary>
        /// Sends local rows to the server page by page: those changed since _lastLocalSync, plus,
        /// on the first page, those with no external id yet. It then writes the reference the
        /// server returns for each row into the configured external-id column.
        /// </summary>
        private void UploadTable(ISyncService client, Table table, FbConnection conn)
        {
            // ClientSourceTableIds are the local key columns used for ordering, paging and writing
            // references back, so at least one is required.
            if (!table.ClientSourceTableIds.Any())
            {
                throw new Exception($"No UploadKey specified for uploading from local table {table.ClientTableName} to remote table {table.ServerTableName}");
            }

            var modifiedFrom = _lastLocalSync;
            var propertiesLocal = table.Columns.Select(column => column.ClientName).ToList();
            var idColumns = new List<string>();

            var localColumnList = new List<string>();
            localColumnList.AddRange(propertiesLocal);
            // The key columns are selected as well so each read row can be identified; Distinct
            // drops keys that are already data columns.
            localColumnList.AddRange(table.ClientSourceTableIds);
            var localColumnExtended = string.Join(", ", localColumnList.Distinct());

            // References go to the source table's external-id column by default, or to another
            // table and column when configured. idList must line up by position with
            // ClientSourceTableIds, whose values fill its parameters.
            var extIdReturnTableName = table.ClientExtIdReturnTableName ?? table.ClientTableName;
            var extIdReturnDestinationColumn = table.ClientExtIdReturnDestinationColumn ?? table.ClientTableExtIdColumn;
            var idList = table.ClientExtIdReturnTableIds ?? table.ClientSourceTableIds;

            var updateReferenceQuery =
                $"UPDATE {extIdReturnTableName} " +
                $"SET {extIdReturnDestinationColumn} = @{extIdReturnDestinationColumn} " +
                $"WHERE {string.Join(" and ", idList.Select(c => $"{c} = @{c}"))}";

            // The page size comes from the table, or else from the DefaultMaxDataRows app setting.
            var maxRows = table.MaxSyncRows ?? int.Parse(ConfigurationManager.AppSettings["DefaultMaxDataRows"]);

            // Builds a keyset condition for rows after the last uploaded key within the same
            // Modified value. With keys A and B, the first pass gives "(A > @A or A = @A and {0})"
            // and the second fills {0}, giving "(A > @A or A = @A and B > @B)"; a single key A
            // gives "A > @A". The doubled braces leave a literal {0} for the next key.
            var extraCondition = "{0}";

            for (var i = 0; i < table.ClientSourceTableIds.Count; i++)
            {
                var id = table.ClientSourceTableIds[i];
                extraCondition = string.Format(
                    extraCondition,
                    i + 1 == table.ClientSourceTableIds.Count
                        ? $"{id} > @{id}"
                        : $"({id} > @{id} or {id} = @{id} and {{0}})");
            }

            var nextData = true;
            while (nextData)
            {
                var rows = new List<List<string>>();
                var uploadQueries = new List<FbCommand>();
                
                var uploadCmd = new FbCommand
                {
                    Connection = conn
                };

                // First page: rows whose Modified lies in the cycle window, inclusive at both
                // ends, plus rows with no external id yet, in Modified then key order.
                if (!idColumns.Any())
                {
                    uploadCmd.CommandText =
                        $"SELECT FIRST {maxRows} {localColumnExtended} " +
                        $"FROM {table.ClientTableName} " +
                        $"WHERE Modified BETWEEN @ModifiedFrom AND @ModifiedTo " +
                        $"OR {table.ClientTableExtIdColumn} is null " +
                        $"ORDER BY Modified ASC, {string.Join(", ", table.ClientSourceTableIds.Select(u => $"{u} ASC"))}";
                }
                else
                {
                    // Later pages resume after the last uploaded row: either the same Modified
                    // with a greater key, or Modified strictly between that row's Modified and
                    // this cycle's local start time.
                    uploadCmd.CommandText =
                        $"SELECT FIRST {maxRows} {localColumnExtended} " +
                        $"FROM {table.ClientTableName} " +
                        $"WHERE (Modified = @ModifiedFrom AND {extraCondition} OR Modified > @ModifiedFrom AND Modified < @ModifiedTo) " +
                        $"ORDER BY Modified ASC, {string.Join(", ", table.ClientSourceTableIds.Select(u => $"{u} ASC"))}";

                    foreach (var id in table.ClientSourceTableIds)
                    {
                        // Key parameters take the last row's key values saved in idColumns,
                        // matched by the key's position.
                        uploadCmd.Parameters.Add(new FbParameter(id, idColumns[table.ClientSourceTableIds.IndexOf(id)]));
                    }
                }

                uploadCmd.Parameters.Add(new FbParameter("ModifiedFrom", modifiedFrom));
                uploadCmd.Parameters.Add(new FbParameter("ModifiedTo", _localTime));

                using (var dbDataReader = uploadCmd.ExecuteReader())
                {
                    while (dbDataReader.Read())
                    {
                        var row = new List<string>();

                        // Builds the string row sent to the server, in column order. Foreign keys
                        // are replaced by the external id of the referenced local record,
                        // mirroring the translation in DownloadTable.
                        foreach (var name in propertiesLocal)
                        {
                            var index = propertiesLocal.IndexOf(name);
                            if (dbDataReader[dbDataReader.GetOrdinal(name)] != DBNull.Value && table.Columns[index].IsForeignKey)
                            {
                                using (var serverFkCmd = new FbCommand
                                {
                                    Connection = conn,
                                })
                                {
                                    var column = table.Columns[index];

                                    serverFkCmd.CommandText =
                                        $"SELECT {column.ClientFkTableExtId} " +
                                        $"FROM {column.ClientFkTableName} " +
                                        $"WHERE {column.ClientFkTableId} = @{column.ClientFkTableId}";

                                    serverFkCmd.Parameters.Add(new FbParameter(column.ClientFkTableId, dbDataReader[dbDataReader.GetOrdinal(name)]));
                                    
                                    using (var serverFkDataReader = serverFkCmd.ExecuteReader())
                                    {
                                        serverFkDataReader.Read();
                                        row.Add(Culture.GetStringOf(serverFkDataReader[serverFkDataReader.GetOrdinal(column.ClientFkTableExtId)]));
                                    }
                                }
                            }
                            else
                            {
                                row.Add(Culture.GetStringOf(dbDataReader[dbDataReader.GetOrdinal(name)]));
                            }
                        }
                        
                        rows.Add(row);

                        // One reference-update command is queued per uploaded row, keyed by that
                        // row's key values; the reference value itself is added after the server
                        // replies.
                        var updateRefCmd = new FbCommand
                        {
                            Connection = conn,
                            CommandText = updateReferenceQuery
                        };

                        foreach (var id in idList)
                        {
                            updateRefCmd.Parameters.Add(new FbParameter(id, dbDataReader[dbDataReader.GetOrdinal(table.ClientSourceTableIds[idList.IndexOf(id)])].ToString()));
                        }

                        uploadQueries.Add(updateRefCmd);
                        _logger.Trace($"Record {string.Join(", ", table.ClientSourceTableIds.Select(u => dbDataReader[dbDataReader.GetOrdinal(u)]))} in local table {table.ClientTableName} prepared for upload to remote table {table.ServerTableName}");
                    }
                }
                uploadCmd.Dispose();

                // A full page may have more rows behind it, so the last row's Modified and key
                // values become the start of the next page; a shorter page ends the loop after it
                // is sent. With maxRows 500, reading 500 rows means another query, while 120 means
                // done.
                if (rows.Count == maxRows)
                {
                    using (var selectLastChange = new FbCommand
                    {
                        Connection = conn,
                        CommandText = $"SELECT Modified FROM {table.ClientTableName} WHERE {string.Join(" and ", table.ClientSourceTableIds.Select(c => $"{c} = @{c}"))}"
                    })
                    {
                        foreach (var parameter in uploadQueries.Last().Parameters)
                        {
                            // The key parameters of the last queued command are cloned, so the
                            // originals stay attached to that command.
                            selectLastChange.Parameters.Add(((ICloneable) parameter).Clone());
                        }

                        using (var modifiedDr = selectLastChange.ExecuteReader())
                        {
                            modifiedDr.Read();
                            modifiedFrom = (DateTime) modifiedDr[modifiedDr.GetOrdinal("Modified")];
                            idColumns = selectLastChange.Parameters
                                .Cast<FbParameter>()
                                .Select(parameter => parameter.Value.ToString()).ToList();
                        }
                    }
                }
                else
                {
                    nextData = false;
                }

                // The page is sent even when it has no rows, with the server clock from this cycle
                // as ToDate.
                var request = new WriteRequest
                {
                    TableName = table.ServerTableName,
                    Columns = table.Columns.Select(c => c.ServerName).ToList(),
                    ColumnIsBinary = table.Columns.Select(c => c.IsBinary).ToList(),
                    ColumnIsUnique = table.Columns.Select(c => c.IsUnique).ToList(),
                    IdColumn = table.ServerTableIdColumn, 
                    Data = rows,
                    User = _user,
                    Password = _password,
                    ToDate = _remoteTime
                };

                // Retries only on timeouts and communication errors, pausing
                // WebServiceTimeoutTryAgainAfter ms each time. Calls are made while attempt, after
                // its increment, runs from 2 up to T+1, where T is WebServiceTimeoutTryTimes. With
                // T = 3 there are three calls, and the third failure is rethrown.
                var doUploadAgain = true;
                var attempt = 1;
                var result = new WriteResponse();
                var tryForTimes = int.Parse(ConfigurationManager.AppSettings["WebServiceTimeoutTryTimes"]);
                var tryAgainAfter = int.Parse(ConfigurationManager.AppSettings["WebServiceTimeoutTryAgainAfter"]);

                while (doUploadAgain && tryForTimes * attempt < Math.Pow(tryForTimes, 2) + 1)
                {
                    doUploadAgain = false;
                    attempt++;

                    try
                    {
                        result = client.WriteData(request);
                    }
                    catch (Exception e)
                    {
                        if ((e is System.TimeoutException || e is CommunicationException) && tryForTimes * attempt < Math.Pow(tryForTimes, 2) + 1)
                        {
                            doUploadAgain = true;
                            _logger.Warn($"Communication with WebService Error: {e.GetType().Name}. Retrying after {tryAgainAfter} ms");
                            Thread.Sleep(tryAgainAfter);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                
                if (!string.IsNullOrEmpty(result.Error))
                {
                    throw new Exception(result.Error);
                }

                _logger.Trace($"Table {table.ClientTableName} uploaded to table {table.ServerTableName}");

                // The server must return exactly one reference per uploaded row, in row order,
                // because each reference is matched to its command by position.
                if (uploadQueries.Count != result.References.Count)
                {
                    throw new Exception($"Error: uploaded {uploadQueries.Count} records from local table {table.ClientTableName} to remote table {table.ServerTableName} but received {result.References.Count} references back");
                }

                // Writes all references of the page in one transaction after the refupdate context
                // is set; a failed commit is rolled back and rethrown.
                using (var trans = conn.BeginTransaction())
                {
                    using (var ctxCmd = new FbCommand { Connection = conn, Transaction = trans, CommandText = ContextText })
                    {
                        ctxCmd.ExecuteNonQuery();
                    }

                    foreach (var cmd in uploadQueries)
                    {
                        // The i-th reference is given to the i-th row's command as the destination
                        // column value.
                        cmd.Parameters.Add(new FbParameter(extIdReturnDestinationColumn, result.References[uploadQueries.IndexOf(cmd)]));
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }

                    try
                    {
                        trans.Commit();
                    }
                    catch
                    {
                        trans.Rollback();
                        throw;
                    }
                }
            }
            _logger.Info($"All new references for table {table.ClientTableName} received, table sync completed");
        }

        /// <summary>
        /// Advances both window starts to this cycle's upper bounds and reports them to the server,
        /// which ConfigDownload reads back next cycle. The fields change before the call, so they
        /// keep the new values even if the call throws.
        /// </summary>
        private void UpdateSyncTimes(ISyncService client)
        {
            _lastLocalSync = _localTime;
            _lastRemoteSync = _remoteTime;

            client.UpdateSyncTimes(_remoteTime, _localTime, _user, _password);
        }

        /// <summary>
        /// Clears the run flag and blocks until the worker ends, which may take the rest of a
        /// running cycle or up to 500 ms of its wait.
        /// </summary>
        protected override void OnStop()
        {
            _runThread = false;
            _syncThread.Join();
            _logger.Trace("Sync client thread stopped");
        }

        /// <summary>
        /// Shared signature of DownloadTable and UploadTable, so MainThread can pick either one per
        /// table.
        /// </summary>
        private delegate void SynchronizeTable(ISyncService client, Table table, FbConnection conn);
    }
}
