using System;

namespace Atlas.IT.Instrumentation.Communication.Data
{
	/// <summary>
	/// Error raised by an agent/service
	/// </summary>
	public class AgentError
	{
		/// <summary>
		/// Generated id for the error
		/// </summary>
		public Guid Id { get; set; }
		/// <summary>
		/// Time of the error
		/// </summary>
		public DateTime Timestamp { get; set; }
		/// <summary>
		/// Name of the method raising the error
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Simple message to descrie the error
		/// </summary>
		public string Message { get; set; }
		/// <summary>
		/// Original expcetion raised
		/// </summary>
		public string Exception { get; set; }

	}

	/// <summary>
	/// Describe info necessary to identify agent
	/// </summary>
	public class AgentInfo
	{
		/// <summary>
		/// Display friendly name of the agent
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Process id of the running service
		/// </summary>
		public int ProcessID { get; set; }
		/// <summary>
		/// Time state when started
		/// </summary>
		public DateTime StartTime { get; set; }
		/// <summary>
		/// Version of hte running service
		/// </summary>
		public Version Version { get; set; }
		/// <summary>
		/// Path of the executable of the service
		/// </summary>
		public string Path { get; set; }
		/// <summary>
		/// Descriptio of the service
		/// </summary>
		public string Description { get; set; }
		/// <summary>
		/// Unlike the other members, the meaning of LastUpdate is not fixed here.
		/// </summary>
		public DateTime LastUpdate { get; set; }
	}

	/// <summary>
	/// Runtime service metric
	/// </summary>
	public class AgentStatistics
	{
		/// <summary>
		/// Operation description
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Last update indicator
		/// </summary>
		public DateTime LastUpdate { get; set; }

		/// <summary>
		/// Agent metric name
		/// </summary>
		public string Key { get; set; }

		/// <summary>
		/// Counter updated by agent threads; all changes go through Interlocked so concurrent
		/// increments are not lost.
		/// </summary>
		private long _value = 0;
		/// <summary>
		/// Agent metric value
		/// </summary>
		public long Value
		{
			// Interlocked.Read keeps the 64-bit read whole on 32-bit processes.
			get { return System.Threading.Interlocked.Read(ref this._value); }
			set { System.Threading.Interlocked.Exchange(ref this._value, value); }
		}

		/// <summary>
		/// Increase value by provided number (use minus - to decrease)
		/// </summary>
		/// <param name="number"></param>
		public void Add(long number)
		{
			// A negative number decreases; overflow wraps around with no exception.
			System.Threading.Interlocked.Add(ref this._value, number);
		}

		/// <summary>
		/// Increase value by 1
		/// </summary>
		public void Increment()
		{
			System.Threading.Interlocked.Increment(ref this._value);
		}

		/// <summary>
		/// Decrease value by 1
		/// </summary>
		public void Decrement()
		{
			System.Threading.Interlocked.Decrement(ref this._value);
		}

	}
}
