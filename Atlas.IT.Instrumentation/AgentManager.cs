/*
 * Exposes local agent services to WMI. AgentEndpointManager matches installed Windows services
 * against a fixed table of known agents, builds a named-pipe address for each match and opens an
 * IAgent WCF channel to it. The WMI classes Win32AgentError and Win32AgentStatistic list running
 * agents, connect to each one, and turn the errors or statistics it returns into WMI instances.
 * Each entry point attaches the shared file listener to its trace source when AgentTrace.DO_LOG is
 * true. Failures are rethrown as InstrumentationException, except that InstanceNotFoundException
 * passes through the bind methods unchanged.
 */
using Atlas.IT.Instrumentation.Communication;
using Atlas.IT.Instrumentation.Communication.Data;
using Atlas.IT.Instrumentation.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Instrumentation;

// The namespace AutoUpdateSubsystemAsync invokes Win32_Agent.Update in; Update stops and starts
// services and writes into the install folder, so WMI hosts the provider itself as LocalSystem.
[assembly: WmiConfiguration(@"root\NordaDex\AtlasAgent", HostingModel = ManagementHostingModel.LocalSystem)]

namespace Atlas.IT.Instrumentation
{
	/// <summary>
	/// One row of the known-agent table: Name is matched against service names, Executable against
	/// service binary paths, and Endpoint may contain a {name} placeholder that
	/// GenerateEndpointName fills in.
	/// </summary>
	public class KnownAgentReference
	{
		public string Name { get; set; }
		public string Endpoint { get; set; }
		public string Executable { get; set; }
		public AGENT_TYPE Type { get; set; }
	}

	/// <summary>
	/// Holds no per-call state; every call reads the same static KnownAgents table and writes to
	/// the same Trace source.
	/// </summary>
	public class AgentEndpointManager
	{
		/// <summary>
		/// Trace source
		/// </summary>
		public static TraceSource Trace = new TraceSource("Atlas.IT.Instrumentation", SourceLevels.All);

		/// <summary>
		/// List of know agent endpoints
		/// </summary>
		private static KnownAgentReference[] KnownAgents = new KnownAgentReference[]{
			new KnownAgentReference()
			{
				 // This entry's Endpoint has no {name} placeholder, so every service matched to it
				 // gets the same address; the other entries get one address per service name.
				 Name = "EventLogStash", 
				 Endpoint = "net.pipe://localhost/AtlasAgent/Logstash",
				 Executable = "EventLogStash.exe", 
				 Type = AGENT_TYPE.SERVICE 
			},
			new KnownAgentReference()
			{ 
				Name = "AtlasConnect", 
				Endpoint = "net.pipe://localhost/{name}", 
				Executable = "AtlasConnect.exe",
				Type = AGENT_TYPE.SERVICE 
			},
			new KnownAgentReference()
			{ 
				Name = "DemoService", 
				Endpoint = "net.pipe://localhost/{name}", 
				Executable = "brividor.management.client.service",
				Type = AGENT_TYPE.SERVICE 
			},new KnownAgentReference()
			{ 
				Name = "ATLASPrintService", 
				Endpoint = "net.pipe://localhost/{name}", 
				Executable = "ATLASPrintService",
				Type = AGENT_TYPE.SERVICE 
			}

		};

		/// <summary>
		/// Select agent endpoint by instance name
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public static AgentEndpoint SelectAgentEndpoint(string name)
		{
			// trace 
			System.Diagnostics.Trace.AutoFlush = true;
			// DO_LOG checks for the log file on every call, so creating the file turns logging on
			// without a restart; the Contains check keeps the listener from being added twice.
			if (AgentTrace.DO_LOG && !Trace.Listeners.Contains(AgentTrace.LISTENER))
				Trace.Listeners.Add(AgentTrace.LISTENER);

			Trace.TraceEvent(TraceEventType.Information, 1, "Select agent with name: " + name + ".");
			// The check runs after the trace line, so a null or blank name is still traced before
			// ArgumentNullException is thrown.
			if (string.IsNullOrWhiteSpace(name))
				throw new ArgumentNullException("name");

			// match to known element
			var known = KnownAgents.SingleOrDefault<KnownAgentReference>(ag => name.ToUpper().Contains(ag.Name.ToUpper()));

			// known not found
			if (known == null)
			{
				// Matching is case-insensitive containment: for example, AtlasConnect_2 matches
				// the AtlasConnect row because the uppercased name contains ATLASCONNECT.
				// SingleOrDefault throws if the name contains two known names.
				Trace.TraceInformation("Agent not found.");
				return null;
			}

			// look for service register with current name
			var svc = System.ServiceProcess.ServiceController.GetServices().SingleOrDefault(sc => sc.ServiceName.ToLower() == name.ToLower());

			// service not found with name
			if (svc == null)
			{
				// A match in the table is not enough; a service with exactly this name, compared
				// case-insensitively, must also be installed.
				Trace.TraceInformation("Agent not found.");
				return null;
			}
			// The endpoint comes from the matched row and the service's own name, so service
			// AtlasConnect_2 gets the row's address with {name} replaced by atlasconnect_2.
			Trace.TraceInformation("Agent found: " + svc.DisplayName);

			// create info
			return new AgentEndpoint()
			{
				Type = known.Type,
				Name = svc.ServiceName,
				State = svc.Status.ToString(),
				EndPoint = GenerateEndpointName(known, svc.ServiceName)
			};
		}

		/// <summary>
		/// Retrieve list of known agents endpoints
		/// </summary>
		/// <returns></returns>
		public static IEnumerable<AgentEndpoint> ListAgentEndpoint()
		{
			// trace 
			System.Diagnostics.Trace.AutoFlush = true;
			if (AgentTrace.DO_LOG && !Trace.Listeners.Contains(AgentTrace.LISTENER))
				Trace.Listeners.Add(AgentTrace.LISTENER);

			Trace.TraceInformation("List installed service agents.");

			// create colletion
			List<AgentEndpoint> endpoint_list = new List<AgentEndpoint>();

			// The WMI Win32_Service class is used here because it supplies PathName, which the
			// executable match below needs.
			using (var searcher2 = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Service"))
			using (var collection = searcher2.Get().GetEnumerator())
			{
				// process services
				while (collection.MoveNext())
				{
					var srv = (System.Management.ManagementObject)collection.Current;
					string srvname = (string)srv["Name"] ?? "";
					// Quotes are stripped from PathName so that a quoted path still contains the
					// executable name. Missing properties become empty strings, so the Contains
					// calls below cannot hit null.
					string srvpath = ((string)srv["PathName"] ?? "").Replace("\"", "");
					string srvdesc = (string)srv["DisplayName"] ?? "";
					string srvstat = (string)srv["State"] ?? "";

					// match to known element
					foreach (var known in KnownAgents)
					{
						// not family
						if (!srvname.Contains(known.Name) && !srvpath.ToLower().Contains(known.Executable.ToLower()))
							continue;
						// agent found
						Trace.TraceInformation("Agent found: " + srvdesc);
						// A service is kept if its name contains the row's Name (case-sensitive
						// here, unlike SelectAgentEndpoint) or its path contains the Executable
						// (case-insensitive). The loop does not break, so a service that matches
						// two rows is added once for each.
						endpoint_list.Add(new AgentEndpoint()
						{
							Type = known.Type,
							Name = srvname,
							State = srvstat,
							EndPoint = GenerateEndpointName(known, srvname)
						});

					}
				}
			}

			// Never returns null; when no service matches, the list is empty.
			Trace.TraceInformation("Agent(s) found: " + endpoint_list.Count());
			return endpoint_list;
		}

		/// <summary>
		/// Generate connection channel endpoint
		/// </summary>
		/// <param name="agent"></param>
		/// <returns></returns>
		public static IAgent ConnectEndpoint(AgentEndpoint agent)
		{
			// trace 
			System.Diagnostics.Trace.AutoFlush = true;
			if (AgentTrace.DO_LOG && !Trace.Listeners.Contains(AgentTrace.LISTENER))
				Trace.Listeners.Add(AgentTrace.LISTENER);

			Trace.TraceInformation("Connect to endpoint: " + agent.EndPoint);

			// Uses transport security on the pipe. The 10-minute SendTimeout bounds each operation
			// call, such as RetrieveErrors or RetrieveStatistics.
			var binding = new System.ServiceModel.NetNamedPipeBinding(System.ServiceModel.NetNamedPipeSecurityMode.Transport);
			binding.SendTimeout = TimeSpan.FromMinutes(10);
			var endpoint = new System.ServiceModel.EndpointAddress(agent.EndPoint);
			// CreateChannel does not reach the service; WCF opens the channel on the first
			// operation call, so an unreachable pipe fails there instead.
			Trace.TraceInformation("Create channel: " + binding.Name);
			// The channel is returned open-ended; the caller owns it and disposes it, since IAgent is
			// IDisposable.
			return System.ServiceModel.ChannelFactory<IAgent>.CreateChannel(binding, endpoint);
		}

		/// <summary>
		/// Generate endpoint name from basic info
		/// </summary>
		/// <param name="reference"></param>
		/// <param name="service_name"></param>
		/// <returns></returns>
		private static string GenerateEndpointName(KnownAgentReference reference, string service_name)
		{
			// trace 
			if (AgentTrace.DO_LOG && !Trace.Listeners.Contains(AgentTrace.LISTENER))
				Trace.Listeners.Add(AgentTrace.LISTENER);

			// Only {name} is replaced, with the lowercased service name: an endpoint ending in
			// {name} for service ATLASPrintService ends in atlasprintservice.
			string endpoint = reference.Endpoint;
			if (reference.Endpoint.Contains("{name}"))
				endpoint = reference.Endpoint.Replace("{name}", service_name.ToLower());
			return endpoint;

		}
	}

	/// <summary>
	/// Each instance is one error reported by a running agent, keyed only by the error's Guid in
	/// string form.
	/// </summary>
	[ManagementEntity(Name = "Win32_AgentError")]
	public class Win32AgentError
	{
		/// <summary>
		/// Uses the same source name as AgentEndpointManager.Trace but is a separate object, so the
		/// listener is attached to each one independently.
		/// </summary>
		private static TraceSource _trace = new TraceSource("Atlas.IT.Instrumentation", SourceLevels.All);

		public Win32AgentError(AgentEndpoint agent)
		{
			// trace 
			if (AgentTrace.DO_LOG && !_trace.Listeners.Contains(AgentTrace.LISTENER))
				_trace.Listeners.Add(AgentTrace.LISTENER);

			_agentData = agent;
		}


		#region properties
		/// <summary>
		/// Because Id is the only key, GetInstance has to search every running agent for it.
		/// </summary>
		[ManagementKey]
		public string Id { get; set; }

		[ManagementProbe]
		public string Agent { get; set; }

		[ManagementProbe]
		public DateTime Timestamp { get; set; }

		[ManagementProbe]
		public string Name { get; set; }

		[ManagementProbe]
		public string Message { get; set; }

		[ManagementProbe]
		public string Exception { get; set; }
		#endregion properties
		public AgentEndpoint _agentData;

		/// <summary>
		/// Retrieve all instances of errors
		/// </summary>
		/// <returns></returns>
		[ManagementEnumerator]
		public static IEnumerable EnumerateErrors()
		{
			try
			{
				List<Win32AgentError> errors = new List<Win32AgentError>();

				// retrieve available agents endpoint
				var endpoints = AgentEndpointManager.ListAgentEndpoint();
				// Only agents whose service State is exactly "Running" are contacted; stopped
				// agents add nothing.
				if (endpoints == null)
					return errors;

				// only if is up and running
				foreach (var agent in endpoints.Where(sv => sv.State == "Running"))
				{
					// connect to endpoint
					using var conn = AgentEndpointManager.ConnectEndpoint(agent);
					// Asks for at most 100 errors without removing them (removeOnRead keeps its
					// default of false), so enumerating again returns the same errors. The channel
					// is disposed at the end of each loop pass.
					var agenterrors = conn.RetrieveErrors(100);
					// enum
					foreach (var error in agenterrors)
					{
						Win32AgentError info = new Win32AgentError(agent)
						{
							Id = error.Id.ToString(),
							Agent = agent.Name,
							Message = error.Message,
							Name = error.Name,
							Exception = error.Exception,
							Timestamp = error.Timestamp
						};
						errors.Add(info);
					}
				}

				return errors;
			}
			catch (Exception ex)
			{
				// A failure with any one agent, such as an unreachable pipe, throws away the
				// errors already collected from the others.
				throw new InstrumentationException(ex);
			}
		}

		/// <summary>
		/// Bind to instance with id
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		[ManagementBind]
		public static Win32AgentError GetInstance([ManagementName("Id")] string id)
		{

			try
			{
				// The ArgumentException raised here is caught below and rethrown as
				// InstrumentationException.
				if (string.IsNullOrWhiteSpace(id))
					throw new ArgumentException();

				// retrieve available agents endpoint
				var endpoints = AgentEndpointManager.ListAgentEndpoint();
				if (endpoints == null)
					throw new InstanceNotFoundException();

				// only if is up and running
				foreach (var agent in endpoints.Where(sv => sv.State == "Running"))
				{
					// connect to endpoint
					using var conn = AgentEndpointManager.ConnectEndpoint(agent);
					// Agents are searched in order and the first one holding the id wins; only its
					// first 100 errors are examined. SingleOrDefault throws if one agent returns
					// the same Id twice.
					var agenterror = conn.RetrieveErrors(100).SingleOrDefault(err => err.Id.ToString() == id);
					// found
					if (agenterror != null)
						return new Win32AgentError(agent)
						{
							Id = agenterror.Id.ToString(),
							Agent = agent.Name,
							Message = agenterror.Message,
							Name = agenterror.Name,
							Exception = agenterror.Exception,
							Timestamp = agenterror.Timestamp
						};
				}

				// not found
				throw new InstanceNotFoundException();
			}
			catch (Exception ex) when (!(ex is InstanceNotFoundException))
			{
				// The filter lets InstanceNotFoundException through unchanged; every other
				// exception is wrapped.
				throw new InstrumentationException(ex);
			}
		}
	}

	/// <summary>
	/// WMI class which installs instrumentation
	/// </summary>
	[RunInstaller(true)]
	public class ManagementInstaller : DefaultManagementInstaller
	{
	}

	/// <summary>
	/// One instance per statistic per running agent, keyed by Agent and Name together.
	/// </summary>
	[ManagementEntity(Name = "Win32_AgentStatistic")]
	public class Win32AgentStatistic
	{
		private static TraceSource _trace = new TraceSource("Atlas.IT.Instrumentation", SourceLevels.All);

		public Win32AgentStatistic(AgentEndpoint agent)
		{
			// trace 
			if (AgentTrace.DO_LOG && !_trace.Listeners.Contains(AgentTrace.LISTENER))
				_trace.Listeners.Add(AgentTrace.LISTENER);

			_agent = agent;
		}

		/// <summary>
		/// Endpoint that GetValue reconnects to; it is set only through the constructor.
		/// </summary>
		private AgentEndpoint _agent;
		/// <summary>
		///  Service host name
		/// </summary>
		[ManagementKey]
		public string Agent { get; set; }

		/// <summary>
		/// Runtime metric name
		/// </summary>
		[ManagementKey]
		public string Name { get; set; }

		/// <summary>
		/// Current value
		/// </summary>
		[ManagementProbe]
		public int Value { get; set; }

		/// <summary>
		/// Operation description
		/// </summary>
		[ManagementProbe]
		public string Description { get; set; }

		/// <summary>
		/// Last update date
		/// </summary>
		[ManagementProbe]
		public DateTime LastUpdate { get; set; }

		/// <summary>
		/// Retrieve latest value from host
		/// </summary>
		/// <returns></returns>
		[ManagementTask]
		public int GetValue()
		{
			// Fails before any connection is attempted when the constructor received no endpoint.
			if (_agent == null)
			{
				_trace.TraceEvent(TraceEventType.Critical, 3001, "Missing agent connection info.");
				throw new InstrumentationException("Missing agent connection info.");
			}

			try
			{
				_trace.TraceEvent(TraceEventType.Verbose, 3002, "Connect to endpoint: " + (_agent.EndPoint ?? ""));
				using var endpoint = AgentEndpointManager.ConnectEndpoint(_agent);

				_trace.TraceEvent(TraceEventType.Information, 3003, "Clear errors.");
				// Fetches every statistic again and picks the one whose Key equals Name exactly;
				// SingleOrDefault throws if two share that key.
				var info = endpoint.RetrieveStatistics().SingleOrDefault(st => st.Key == this.Name);
				if (info == null)
				{
					_trace.TraceEvent(TraceEventType.Error, 3003, "Statistic not found");
					throw new InstrumentationException("Statistic not found");
				}
				// Value is a long; in an unchecked context the cast keeps only the low 32 bits, so
				// 4294967297 becomes 1.
				return (int)info.Value;
			}
			catch (Exception ex)
			{
				// This also catches the "Statistic not found" exception thrown above and rethrows
				// it with only its message, without the inner exception.
				_trace.TraceEvent(TraceEventType.Error, 3004, "" + ex);
				throw new InstrumentationException(ex.Message);
			}
		}

		#region instance

		/// <summary>
		/// Enumerates all instance provided by all service hosts
		/// </summary>
		/// <returns></returns>
		[ManagementEnumerator]
		public static IEnumerable EnumerateServiceHosts()
		{
			try
			{
				// trace 
				_trace.TraceEvent(TraceEventType.Information, 4001, "Enumerate Instances of Win32Agent");


				var errors = new List<Win32AgentStatistic>();

				// retrieve available agents endpoint
				_trace.TraceEvent(TraceEventType.Verbose, 4002, "List all active endpoints");
				var endpoints = AgentEndpointManager.ListAgentEndpoint();
				// Returns the empty list at once when no known agent service is installed.
				if (endpoints == null || endpoints.Count() == 0)
					return errors;

				// only if is up and running
				var activeendpoints = endpoints.Where(sv => sv.State == "Running");
				// activeendpoints is a deferred query, so the foreach below filters the list again
				// by State.
				_trace.TraceEvent(TraceEventType.Verbose, 4003, "Active agents found: " + activeendpoints.Count());
				// for each endpoint
				foreach (var agent in activeendpoints)
				{
					_trace.TraceEvent(TraceEventType.Verbose, 4005, "Connect to: " + agent.EndPoint);
					// connect to endpoint
					using var conn = AgentEndpointManager.ConnectEndpoint(agent);

					_trace.TraceEvent(TraceEventType.Verbose, 4006, "Retrieve runtime info");
					foreach (var info in conn.RetrieveStatistics())
					{
						// Each statistic becomes one instance, with Value cast to int in the same
						// way as in GetValue.
						Win32AgentStatistic host = new Win32AgentStatistic(agent)
						{
							Description = info.Description,
							Agent = agent.Name,
							LastUpdate = info.LastUpdate,
							Name = info.Key,
							Value = (int)info.Value
						};
						errors.Add(host);
					}
				}

				_trace.TraceEvent(TraceEventType.Information, 4007, "Instances found: " + errors.Count());
				return errors;

			}
			catch (Exception ex)
			{
				_trace.TraceEvent(TraceEventType.Error, 4008, "" + ex);
				// As with errors, one failing agent discards the statistics already gathered from
				// the others.
				throw new InstrumentationException(ex);
			}
		}


		[ManagementBind]
		public static Win32AgentStatistic GetInstance([ManagementName("Name")] string name, [ManagementName("Agent")] string agent)
		{

			// These checks run outside the try, so their InstrumentationExceptions carry only the
			// parameter name as the message and are not traced.
			if (string.IsNullOrWhiteSpace(name))
				throw new InstrumentationException("name");
			if (string.IsNullOrWhiteSpace(agent))
				throw new InstrumentationException("agent");

			try
			{
				// trace Get Instances of Win32Agent
				_trace.TraceEvent(TraceEventType.Information, 5001, "Get Instances of Win32Agent with: " + agent);

				// Unlike the enumerator, this resolves the agent through SelectAgentEndpoint,
				// which needs an exact service-name match and does not check that the service is
				// running; a stopped agent fails at the channel call and is wrapped.
				var endp = AgentEndpointManager.SelectAgentEndpoint(agent);
				if (endp == null)
					throw new InstanceNotFoundException();

				_trace.TraceEvent(TraceEventType.Verbose, 5005, "Connect to: " + endp.EndPoint);
				// connect to endpoint
				using var conn = AgentEndpointManager.ConnectEndpoint(endp);

				_trace.TraceEvent(TraceEventType.Verbose, 5006, "Retrieve Statistics");
				var info = conn.RetrieveStatistics().SingleOrDefault(st => st.Key == name);
				if (info == null)
				{
					_trace.TraceEvent(TraceEventType.Error, 3003, "Statistic not found");
					// This is an InstrumentationException rather than InstanceNotFoundException,
					// so the catch below wraps it a second time.
					throw new InstrumentationException("Statistic not found");
				}

				Win32AgentStatistic host = new Win32AgentStatistic(endp)
				{
					Description = info.Description,
					Agent = endp.Name,
					LastUpdate = info.LastUpdate,
					Name = info.Key,
					Value = (int)info.Value
				};
				_trace.TraceEvent(TraceEventType.Information, 5007, "Statistic found: " + host.Name);
				return host;
			}
			catch (Exception ex) when (!(ex is InstanceNotFoundException))
			{
				_trace.TraceEvent(TraceEventType.Error, 5008, "" + ex);
				throw new InstrumentationException(ex);
			}
		}

		#endregion instance
	}
}
