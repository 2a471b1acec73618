/*
 * AgentEndpoint carries one matched agent service: its state, service name, pipe address and agent
 * kind.
 */
using System;

namespace Atlas.IT.Instrumentation.Data
{
	public class AgentEndpoint
	{
		public string State { get; set; }
		public string Name { get; set; }
		public string EndPoint { get; set; }
		public AGENT_TYPE Type { get; set; }
	}

	public enum AGENT_TYPE
	{
		UNKNOWN,
		SERVICE,
		EXECUTABLE
	}
}
