using Atlas.IT.Instrumentation.Communication.Data;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Atlas.IT.Instrumentation.Communication
{
	/// <summary>
	/// WCF contract every agent hosts on its named pipe; all calls are synchronous and subject to
	/// the binding timeout.
	/// </summary>
	[ServiceContract]
	public interface IAgent : IDisposable
	{
		/// <summary>
		/// Retrieve info about service
		/// </summary>
		/// <returns></returns>
		[OperationContract]
		AgentInfo RetrieveInfo();

		/// <summary>
		/// Retrieve all service errors
		///	</summary>
		/// <returns></returns>
		[OperationContract]
		IEnumerable<AgentError> RetrieveErrors(int limit = 100, bool removeOnRead = false);

		/// <summary>
		/// Retrieve runtime statistics of the service
		/// </summary>
		[OperationContract]
		IEnumerable<AgentStatistics> RetrieveStatistics();
	
		/// <summary>
		/// Retrieve runtigme agent/service data
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		[OperationContract]
		IEnumerable<string> RetrieveData(string name);

		/// <summary>
		/// Retrieve the description of the configured update package for the current service
		/// </summary>
		/// <returns></returns>
		[OperationContract]
		UpdateInfo RetrieveUpdate();

		/// <summary>
		/// Notify the service of the result from the package update.
		/// </summary>
		/// <param name="result">The result of the update job</param>
		[OperationContract]
		void NotifyUpdateResult(UpdateResult result);

		/// <summary>
		/// Send a command with its values to the service
		/// </summary>
		/// <param name="command"></param>
		/// <param name="values"></param>
		[OperationContract]
		void ReceiveCommand(string command, string[] values);

		/// <summary>
		/// Clear the service errors
		/// </summary>
		[OperationContract]
		void ClearErrors();
	}
}
