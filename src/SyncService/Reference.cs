namespace SyncClientService.SyncService {

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="InitialConfig", Namespace="http://tempuri.org/")]
    public partial class InitialConfig : object {

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Error { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime CurrentTime { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int SyncSleep { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> ClientSyncTime { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> ServerSyncTime { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime ConfigChanged { get; set; }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="FullConfig", Namespace="http://tempuri.org/")]
    public partial class FullConfig : object {

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Error { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<SyncClientService.SyncService.Table> Tables { get; set; }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Table", Namespace="http://tempuri.org/")]
    public partial class Table : object {

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ServerTableName { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ServerTableIdColumn { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ClientTableName { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ClientTableExtIdColumn { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool DownloadToClient { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> MaxSyncRows { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<SyncClientService.SyncService.Column> Columns { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<string> ClientSourceTableIds { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ClientExtIdReturnTableName { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ClientExtIdReturnDestinationColumn { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<string> ClientExtIdReturnTableIds { get; set; }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Column", Namespace="http://tempuri.org/")]
    public partial class Column : object {

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ServerName { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ClientName { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsBinary { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsUnique { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsForeignKey { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ClientFkTableName { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ClientFkTableExtId { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ClientFkTableId { get; set; }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ReadRequest", Namespace="http://tempuri.org/")]
    public partial class ReadRequest : object {

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TableName { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime FromDate { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime ToDate { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FromId { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> MaxRows { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string User { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Password { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<string> Columns { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<bool> ColumnIsBinary { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<bool> ColumnIsUnique { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string IdColumn { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DecimalSeparator { get; set; }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ReadResponse", Namespace="http://tempuri.org/")]
    public partial class ReadResponse : object {

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Error { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<System.Collections.Generic.List<string>> Data { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> ToDate { get; set; }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="WriteRequest", Namespace="http://tempuri.org/")]
    public partial class WriteRequest : object {

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TableName { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<string> Columns { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<bool> ColumnIsBinary { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<bool> ColumnIsUnique { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string IdColumn { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<System.Collections.Generic.List<string>> Data { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string User { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Password { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime ToDate { get; set; }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="WriteResponse", Namespace="http://tempuri.org/")]
    public partial class WriteResponse : object {

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Error { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<string> References { get; set; }
    }

    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class SyncServiceClient : System.ServiceModel.ClientBase<SyncClientService.SyncService.ISyncService>, SyncClientService.SyncService.ISyncService {

        public SyncServiceClient() {
        }

        public InitialConfig GetInitialConfig(string user, string password) {
            return base.Channel.GetInitialConfig(user, password);
        }

        public System.Threading.Tasks.Task<InitialConfig> GetInitialConfigAsync(string user, string password) {
            return base.Channel.GetInitialConfigAsync(user, password);
        }

        public FullConfig GetFullConfig(string user, string password) {
            return base.Channel.GetFullConfig(user, password);
        }

        public System.Threading.Tasks.Task<FullConfig> GetFullConfigAsync(string user, string password) {
            return base.Channel.GetFullConfigAsync(user, password);
        }

        public ReadResponse ReadData(ReadRequest value) {
            return base.Channel.ReadData(value);
        }

        public System.Threading.Tasks.Task<ReadResponse> ReadDataAsync(ReadRequest value) {
            return base.Channel.ReadDataAsync(value);
        }

        public WriteResponse WriteData(WriteRequest value) {
            return base.Channel.WriteData(value);
        }

        public System.Threading.Tasks.Task<WriteResponse> WriteDataAsync(WriteRequest value) {
            return base.Channel.WriteDataAsync(value);
        }

        public string UpdateSyncTimes(System.Nullable<System.DateTime> remoteSyncTime, System.Nullable<System.DateTime> localSyncTime, string user, string password) {
            return base.Channel.UpdateSyncTimes(remoteSyncTime, localSyncTime, user, password);
        }

        public System.Threading.Tasks.Task<string> UpdateSyncTimesAsync(System.Nullable<System.DateTime> remoteSyncTime, System.Nullable<System.DateTime> localSyncTime, string user, string password) {
            return base.Channel.UpdateSyncTimesAsync(remoteSyncTime, localSyncTime, user, password);
        }
    }
}

