namespace SyncClientService.SyncService {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="SyncService.ISyncService")]
    public interface ISyncService {
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncService/GetInitialConfig", ReplyAction="http://tempuri.org/ISyncService/GetInitialConfigResponse")]
        InitialConfig GetInitialConfig(string user, string password);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncService/GetInitialConfig", ReplyAction="http://tempuri.org/ISyncService/GetInitialConfigResponse")]
        System.Threading.Tasks.Task<InitialConfig> GetInitialConfigAsync(string user, string password);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncService/GetFullConfig", ReplyAction="http://tempuri.org/ISyncService/GetFullConfigResponse")]
        FullConfig GetFullConfig(string user, string password);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncService/GetFullConfig", ReplyAction="http://tempuri.org/ISyncService/GetFullConfigResponse")]
        System.Threading.Tasks.Task<FullConfig> GetFullConfigAsync(string user, string password);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncService/ReadData", ReplyAction="http://tempuri.org/ISyncService/ReadDataResponse")]
        ReadResponse ReadData(ReadRequest value);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncService/ReadData", ReplyAction="http://tempuri.org/ISyncService/ReadDataResponse")]
        System.Threading.Tasks.Task<ReadResponse> ReadDataAsync(ReadRequest value);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncService/WriteData", ReplyAction="http://tempuri.org/ISyncService/WriteDataResponse")]
        WriteResponse WriteData(WriteRequest value);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncService/WriteData", ReplyAction="http://tempuri.org/ISyncService/WriteDataResponse")]
        System.Threading.Tasks.Task<WriteResponse> WriteDataAsync(WriteRequest value);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncService/UpdateSyncTimes", ReplyAction="http://tempuri.org/ISyncService/UpdateSyncTimesResponse")]
        string UpdateSyncTimes(System.Nullable<System.DateTime> remoteSyncTime, System.Nullable<System.DateTime> localSyncTime, string user, string password);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncService/UpdateSyncTimes", ReplyAction="http://tempuri.org/ISyncService/UpdateSyncTimesResponse")]
        System.Threading.Tasks.Task<string> UpdateSyncTimesAsync(System.Nullable<System.DateTime> remoteSyncTime, System.Nullable<System.DateTime> localSyncTime, string user, string password);
    }
}
