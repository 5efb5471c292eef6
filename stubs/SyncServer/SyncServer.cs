// Stand-in for the central sync web service: the table map is read from TableMap.xml, the server's
// tables and each user's sync times live in Data.xml, an XML data set of strings written back after each write.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Serialization;
using SyncClientService.SyncService;

namespace SyncServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class SyncServer : ISyncService
    {
        private const string Modified = "MODIFIED";
        private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss.fffffff";
        private readonly string _mapFile;
        private readonly string _dataFile;
        private readonly DataSet _data = new DataSet("SyncServer");

        public SyncServer(string folder)
        {
            _mapFile = Path.Combine(folder, "TableMap.xml");
            _dataFile = Path.Combine(folder, "Data.xml");
            _data.ReadXml(_dataFile);
        }

        private string Check(string user, string password, string table = null)
        {
            if (user != ConfigurationManager.AppSettings["User"] || password != ConfigurationManager.AppSettings["Password"])
            {
                return $"User {user} is not known or the password is wrong";
            }
            return table == null || TableMap().Any(t => t.ServerTableName == table) ? null : $"Table {table} is not known";
        }

        private List<Table> TableMap()
        {
            using (var reader = File.OpenRead(_mapFile))
            {
                var map = (List<Table>) new XmlSerializer(typeof(List<Table>), new XmlRootAttribute("TableMap")).Deserialize(reader);
                // XmlSerializer makes empty lists of left-out elements; the client falls back on null only.
                foreach (var table in map.Where(t => t.ClientExtIdReturnTableIds?.Count == 0))
                {
                    table.ClientExtIdReturnTableIds = null;
                }
                return map;
            }
        }

        private DataTable DataTable(string name, params string[] columns)
        {
            var table = _data.Tables[name] ?? _data.Tables.Add(name);
            foreach (var column in columns.Where(c => !table.Columns.Contains(c)))
            {
                table.Columns.Add(column);
            }
            return table;
        }

        private static DateTime Time(DataRow row, string column)
        {
            return DateTime.ParseExact((string) row[column], TimeFormat, CultureInfo.InvariantCulture);
        }

        private static string Value(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? (string) row[column] : null;
        }

        public InitialConfig GetInitialConfig(string user, string password)
        {
            var error = Check(user, password);
            if (error != null)
            {
                return new InitialConfig { Error = error };
            }

            var times = DataTable("SyncTimes", "User", "Remote", "Local").Rows.Cast<DataRow>().FirstOrDefault(r => Value(r, "User") == user);
            return new InitialConfig
            {
                CurrentTime = DateTime.Now,
                SyncSleep = int.Parse(ConfigurationManager.AppSettings["SyncSleep"]),
                ServerSyncTime = times == null ? (DateTime?) null : Time(times, "Remote"),
                ClientSyncTime = times == null ? (DateTime?) null : Time(times, "Local"),
                ConfigChanged = File.GetLastWriteTime(_mapFile)
            };
        }

        public FullConfig GetFullConfig(string user, string password)
        {
            var error = Check(user, password);
            return error != null ? new FullConfig { Error = error } : new FullConfig { Tables = TableMap() };
        }

        public ReadResponse ReadData(ReadRequest value)
        {
            var error = Check(value.User, value.Password, value.TableName);
            if (error != null)
            {
                return new ReadResponse { Error = error };
            }

            var fromId = value.FromId == null ? (long?) null : long.Parse(value.FromId);
            var rows = DataTable(value.TableName, value.IdColumn, Modified).Rows.Cast<DataRow>()
                .Where(r => (Time(r, Modified) > value.FromDate
                        || Time(r, Modified) == value.FromDate && long.Parse(Value(r, value.IdColumn)) > fromId)
                    && Time(r, Modified) <= value.ToDate)
                .OrderBy(r => Time(r, Modified)).ThenBy(r => long.Parse(Value(r, value.IdColumn)))
                .Take(value.MaxRows ?? int.MaxValue)
                .ToList();

            return new ReadResponse
            {
                Data = rows.Select(r => value.Columns.Select(c => Value(r, c)).ToList()).ToList(),
                ToDate = rows.Count > 0 && rows.Count == value.MaxRows ? Time(rows.Last(), Modified) : (DateTime?) null
            };
        }

        public WriteResponse WriteData(WriteRequest value)
        {
            var error = Check(value.User, value.Password, value.TableName);
            if (error != null)
            {
                return new WriteResponse { Error = error };
            }

            var table = DataTable(value.TableName, value.Columns.Concat(new[] { value.IdColumn, Modified }).ToArray());
            var idIndex = value.Columns.IndexOf(value.IdColumn);
            var unique = Enumerable.Range(0, value.Columns.Count).Where(i => value.ColumnIsUnique[i] && i != idIndex).ToList();
            var references = new List<string>();

            foreach (var data in value.Data)
            {
                var rows = table.Rows.Cast<DataRow>().ToList();
                var row = (idIndex < 0 || data[idIndex] == null ? null : rows.FirstOrDefault(r => Value(r, value.IdColumn) == data[idIndex]))
                    ?? (unique.Any() ? rows.FirstOrDefault(r => unique.All(i => Value(r, value.Columns[i]) == data[i])) : null);
                if (row == null)
                {
                    row = table.Rows.Add();
                    row[value.IdColumn] = (rows.Select(r => long.Parse(Value(r, value.IdColumn))).DefaultIfEmpty().Max() + 1).ToString();
                }

                for (var i = 0; i < value.Columns.Count; i++)
                {
                    if (i != idIndex)
                    {
                        row[value.Columns[i]] = (object) data[i] ?? DBNull.Value;
                    }
                }
                row[Modified] = DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture);
                references.Add(Value(row, value.IdColumn));
            }

            _data.WriteXml(_dataFile);
            return new WriteResponse { References = references };
        }

        public string UpdateSyncTimes(DateTime? remoteSyncTime, DateTime? localSyncTime, string user, string password)
        {
            var error = Check(user, password);
            if (error != null)
            {
                return error;
            }

            var table = DataTable("SyncTimes", "User", "Remote", "Local");
            var row = table.Rows.Cast<DataRow>().FirstOrDefault(r => Value(r, "User") == user) ?? table.Rows.Add(user);
            row["Remote"] = remoteSyncTime?.ToString(TimeFormat, CultureInfo.InvariantCulture);
            row["Local"] = localSyncTime?.ToString(TimeFormat, CultureInfo.InvariantCulture);
            _data.WriteXml(_dataFile);
            return null;
        }

        public Task<InitialConfig> GetInitialConfigAsync(string user, string password) => Task.FromResult(GetInitialConfig(user, password));

        public Task<FullConfig> GetFullConfigAsync(string user, string password) => Task.FromResult(GetFullConfig(user, password));

        public Task<ReadResponse> ReadDataAsync(ReadRequest value) => Task.FromResult(ReadData(value));

        public Task<WriteResponse> WriteDataAsync(WriteRequest value) => Task.FromResult(WriteData(value));

        public Task<string> UpdateSyncTimesAsync(DateTime? remoteSyncTime, DateTime? localSyncTime, string user, string password) => Task.FromResult(UpdateSyncTimes(remoteSyncTime, localSyncTime, user, password));
    }
}
