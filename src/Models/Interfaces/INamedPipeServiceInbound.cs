using PELDERIX.PrintAgent3.Models;
using PrintServerSharedModels;
using System.Collections.Generic;
using System.ServiceModel;

namespace PELDERIX.PrintAgent3.Models.Interfaces
{
    /// <summary>
    /// The desktop tool's requests to the service (pipe "pa3inbound").
    /// </summary>
    [ServiceContract(CallbackContract = typeof(INamedPipeServiceInboundCallback))]
    public interface INamedPipeServiceInbound
    {
        [OperationContract]
        void RegisterCallbacks();

        [OperationContract]
        string UrlLinkForAdmin();

        [OperationContract]
        string CurrentConnectionStatus();

        [OperationContract]
        void Print();

        [OperationContract]
        bool RefreshPrinters();

        [OperationContract]
        void Reconnect();

        [OperationContract]
        bool Restart();

        [OperationContract]
        void Shutdown();

        [OperationContract]
        string CurrentVersion();

        [OperationContract]
        List<PrintJob> PrintQueue();

        [OperationContract]
        ConnectionTest DetectProxy();

        /// <summary>
        /// The seven arguments follow LocalSettings' proxy fields in order, from HasProxy to
        /// ProxyDomain.
        /// </summary>
        [OperationContract]
        bool SaveProxyCredentials(bool useProxy, string proxy, string port, bool useAuthentication, string username, string password, string domain);

        /// <summary>
        /// Takes the same arguments as SaveProxyCredentials but answers with a ConnectionTest
        /// instead of a bool.
        /// </summary>
        [OperationContract]
        ConnectionTest TestProxyCredentials(bool useProxy, string proxy, string port, bool useAuthentication, string username, string password, string domain);

        [OperationContract]
        LocalSettings CurrentSettings();

        [OperationContract]
        List<EventMessage> EventLog();

        [OperationContract]
        void AddEvent(string msg);

        [OperationContract]
        PrintAgentV3 GetPrintAgent();

        [OperationContract]
        string GetDataFolderPath();
    }

    /// <summary>
    /// The channel back to the desktop tool that RegisterCallbacks keeps.
    /// </summary>
    public interface INamedPipeServiceInboundCallback
    {
    }
}
