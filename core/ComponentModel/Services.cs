/*
 * Contracts between the program's parts: sync, Outlook contacts, queued operations, network
 * status, login and OAuth2, logs, monitoring and history. In this document, OperationsService
 * implements IOperationsService, and ItemValidatorService and PushNotificationService implement
 * the two contracts that have no members. Most calls return Task, so callers await them, and
 * results such as LoginResult and ServerInformation come from Results.cs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using VELNORA.Model;
using VELNORA.OAuth2;
using VELNORA.Operations;

namespace VELNORA.ComponentModel
{
    public interface ISyncService
    {
        bool IsSyncProcessRunning { get; }
        bool IsCancelPending { get; }
        long LastUpdateDuration { get; set; }
        DateTime? GetLastUpdateTime();
        Task CancelPendingSyncProcess();

        /// <summary>Runs one whole sync on the calling thread; no-op if one runs.</summary>
        void Synchronize();

        void ResetPimSource(string sourceKey, ResetDirection direction);
    }

    public interface IPushNotificationService
    {
    }

    public interface IOutlookConnector
    {
        bool IsOutlookInstalled { get; }
        bool IsOutlookConfigured { get; }
        string GetDefaultContactFolder();
        Task<IEnumerable<OutlookStore>> GetAccountsTreeAsync(OutlookFilterBehavior filter);
        IEnumerable<OutlookContact> GetContacts(string folderPath, bool includeSubfolders);

        /// <summary>Updates the contact with that Key, else creates it.</summary>
        void SaveContact(string folderPath, OutlookContact contact);
        void DeleteContact(string folderPath, string key);
    }

    public interface IOperationsService
    {
        /// <summary>
        /// Same as the overload below with a null callback; the operation runs later on the worker
        /// thread, so its failure is only logged.
        /// </summary>
        void QueueOperation(IOperation operation);
        /// <summary>
        /// In OperationsService, completed receives the operation and the exception it threw, or
        /// null on success; it runs on the worker thread after the operation.
        /// </summary>
        void QueueOperation(IOperation operation, Action<IOperation, Exception> completed);
    }

    public interface INetworkStatusService
    {
        Task<bool> IsNetworkAvailableAsync();
    }

    public interface ISecurityService
    {
        event EventHandler<GetServerInformationCompletedEventArgs> GetServerInformation_Completed;

        Task<LoginResult> LoginAsync(string server, string username, string password);
        Task<LoginResult> LoginAsync(string server, string username, string password, string proxyUser, string proxyPassword);
        Task<ServerInformation> GetServerInformation(string proxyUser, string proxyPassword);
        Task<UserAccountInfo> GetUserAccountInfo();
        Task LogoffAsync();
        Task SendReportAsync(string report);
        Task<string> GetProfileProperty(string propertyName);
        Task<bool> UpdateProfileProperty(string propertyName, string value);
    }

    public interface IOauth2Service
    {
        event EventHandler<AccessTokenResponseEventArgs> AccessTokenResponse_Completed;

        bool EnableSSLCertificateCheck { get; }
        bool UseSSLClientCert { get; set; }
        string ClientCertPasswd { get; set; }
        bool AddClientId_SecredId_in_header { get; set; }

        void RequestAccessToken(string authCode, string clientId, string clientSecret, string redirectUri, string proxyUser, string proxyPassword);
        Task<RevokeAccessTokenResult> RevokeAccessToken(string revokeUri, string accessToken, string clientId, string clientSecret, string proxyUser, string proxyPassword);
    }

    public interface IWassupService
    {
        Task<LoginResult> LoginAsync(string server, string username, string password, string proxyUser, string proxyPassword);
    }

    public interface IServerConfiguration
    {
        /// <summary>
        /// The caller passes its own builder, and the headers are appended to it rather than
        /// returned.
        /// </summary>
        void GenerateLogHeaders(StringBuilder sb);
    }

    public interface ILogSenderService
    {
        bool IsSendingLog { get; set; }
        Task<HttpStatusCode> SendFile(byte[] file);
    }

    public interface IMonitoringService
    {
        Task StartAsync();
        Task StopAsync();
    }

    public interface IItemValidatorService
    {
    }

    public interface IHistoryService
    {
        bool TempEnsureIsHistorySchemaDefined();
        Task<PageInfo<HistoryEntry>> LoadHistoryPageAsync(long pageIndex, long pageSize);
        Task<IEnumerable<ActivityItemDetails>> LoadHistoryEntryDetails(HistoryEntry entry);
        void Add(HistoryEntry entry, IEnumerable<ActivityItemDetails> details);
        void Clear();
    }
}
