using PELDERIX.PrintAgent3.Models;
using System.Collections.Generic;
using System.ServiceModel;

namespace PELDERIX.PrintAgent3.Models.Interfaces
{
    /// <summary>
    /// The desktop tool's event feed (pipe "pa3events"): the log and the connection state.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(INamedPipeServiceEventsCallback))]
    public interface INamedPipeServiceEvents
    {
        [OperationContract]
        List<EventMessage> EventLog();

        [OperationContract]
        void RegisterForMessageEvents();

        [OperationContract]
        void MessageReceived();

        [OperationContract]
        void RegisterForStatusChanged();
    }

    /// <summary>
    /// Pushed to the registered desktop tool. One-way, so the service never waits on the tool.
    /// </summary>
    public interface INamedPipeServiceEventsCallback
    {
        [OperationContract(IsOneWay = true)]
        void LogMessageReceived(List<EventMessage> list);

        [OperationContract(IsOneWay = true)]
        void StatusChanged(string status);
    }
}
