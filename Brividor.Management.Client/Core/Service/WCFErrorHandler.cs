/*
 * Adds an error handler to each ChannelDispatcher of a WCF service that carries this attribute.
 * ProvideFault passes FaultExceptions through unchanged and turns any other exception into a plain
 * FaultException that carries only the original message.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Brividor.Management.Client.Core.Service
{ 
	[System.AttributeUsage(System.AttributeTargets.Class)]
	public class WCFErrorHandlerBehaviourAttribute : System.Attribute, IServiceBehavior
	{
		public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
			// do nothing
		}

		public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, 
				System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, 
				BindingParameterCollection bindingParameters)
		{
		   // do nothing
		}

		public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
			foreach (ChannelDispatcherBase cdb in serviceHostBase.ChannelDispatchers)
			{
				// Dispatchers that are not ChannelDispatcher instances are skipped by the
				// null-conditional call.
				ChannelDispatcher cd = cdb as ChannelDispatcher;
				cd?.ErrorHandlers.Add(new WCFErrorHandler());
			}
		}
	}

	public class WCFErrorHandler : IErrorHandler
	{
		public bool HandleError(System.Exception error)
		{
			// Do nothing with the error
			throw error;
		}

		public void ProvideFault(System.Exception error, MessageVersion version, ref Message msg)
		{
			// Existing FaultExceptions keep the fault message WCF already built.
			if (error is System.ServiceModel.FaultException)
			{
				// Leave it alone
				return;
			}

			// Convert to a FaultException
			FaultException fex = new FaultException(error.Message);

			// Create the message
			MessageFault input = fex.CreateMessageFault();
			// The new message uses the incoming MessageVersion and the fault's Action.
			msg = System.ServiceModel.Channels.Message.CreateMessage(version, input, fex.Action);

			// Done
			return;
		}
	}
}
