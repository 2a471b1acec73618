/*
 * Exposes this service's identity, statistics, named data lists and a capped error queue to a
 * management caller over WCF, and prepares self-updates. The constructor captures runtime details
 * into an AgentInfo and starts a background loop that runs about once per second until the token
 * is cancelled, writing a companion "_perSec" entry for each refreshed statistic. Host code
 * registers statistics and data and adds errors, and remote callers read them back through the
 * IAgent methods. RetrieveUpdate asks the management server for an active update, downloads and
 * signature-checks the package, extracts it to a temp folder and merges configuration. It then
 * reports UPDATING through NotifyUpdateResult and returns the instructions for the installer.
 */
using Atlas.IT.Instrumentation.Communication;
using Atlas.IT.Instrumentation.Communication.Data;
using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.Update;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Brividor.Management.Client.Core.Service
{
	/// <summary>
	/// InstanceContextMode.Single sends every call to one instance, so the concurrent collections
	/// and the error-queue lock are shared by all callers and by the refresh loop.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	[WCFErrorHandlerBehaviour]
	public class InstrumentationHost : IAgent, IDisposable
	{
		// Constructor

		object myLock;
		private ILogger _logger;
		/// <summary>
		/// Built once in the constructor and returned unchanged by AgentInfo and RetrieveInfo.
		/// </summary>
		private AgentInfo _info;
		private Shared.Models.ManagedService.ClientConfiguration _config;
		/// <summary>
		/// Replaced with a new queue by ClearErrors and by RetrieveErrors with removeOnRead, and
		/// trimmed to MAX_ERRORS by AddError.
		/// </summary>
		private ConcurrentQueue<AgentError> _errors;
		/// <summary>
		/// Keys are the statistics registered with is_refreshed; each value is the counter reading
		/// taken at the previous refresh tick, starting at 0.
		/// </summary>
		private ConcurrentDictionary<string, long> _refreshed_stats;
		/// <summary>
		/// Counters by name, including the derived "&lt;name&gt;_perSec" entries written by the
		/// refresh loop.
		/// </summary>
		private ConcurrentDictionary<string, AgentStatistics> _stats;
		/// <summary>
		/// Named string lists stored by RegisterData and served by RetrieveData.
		/// </summary>
		private ConcurrentDictionary<string, IEnumerable<string>> _data;
		/// <summary>
		/// Ends the per-second refresh loop once cancelled.
		/// </summary>
		private CancellationToken _token;

		public InstrumentationHost(Shared.Models.ManagedService.ServiceRuntimeInfo runtime, Shared.Models.ManagedService.ClientConfiguration config, ILogger logger, CancellationToken token)
		{
			// Validate 
			if (runtime == null)
				throw new ArgumentNullException("runtime");

			if (config == null)
				throw new ArgumentNullException("config");

			if (logger == null)
				throw new ArgumentNullException("logger");

			_token = token;
			myLock = new object();
			// Initialize
			_logger = logger;
			_config = config;
			_errors = new ConcurrentQueue<AgentError>();
			_stats = new ConcurrentDictionary<string, AgentStatistics>();
			_refreshed_stats = new ConcurrentDictionary<string, long>();
			_data = new ConcurrentDictionary<string, IEnumerable<string>>();
			// Only the process id is taken from the current process.
			var p = Process.GetCurrentProcess();
			_info = new AgentInfo
			{
				Name = runtime.ServiceName,
				Description = runtime.Description,
				Path = runtime.InstallPath,
				StartTime = runtime.StartTime.DateTime,
				Version = Version.Parse(runtime.Version),
				ProcessID = p.Id
			};
			// Logs through the AgentInfo property, so _info must already be assigned here.
			_logger.LogMessage("AgentInfo: " + JsonConvert.SerializeObject(AgentInfo));

			// Stat refresh
			Task.Run(async () =>
			{

				while (!_token.IsCancellationRequested)
				{
					// Enumerating a ConcurrentDictionary's keys does not throw when other threads
					// register statistics at the same time.
					foreach (var key in _refreshed_stats.Keys)
					{
						AgentStatistics current;
						// A refreshed key with no matching counter is skipped.
						if (_stats.TryGetValue(key, out current))
						{
							var newvalue = current.Value;
							// The delta since the previous tick gives the rate. For example, a
							// previous reading of 120 and a current reading of 175 give 55 for
							// this interval.
							var nominal = newvalue - _refreshed_stats[key];

							// Storing the reading makes the next tick measure only new activity.
							_refreshed_stats[key] = newvalue;

							var stat = new AgentStatistics
							{
								Key = key + "_perSec",
								Value = nominal,
								Description = "Per second statistic of " + key
							};

							// Overwrites the earlier rate entry. The derived key is never added to
							// _refreshed_stats, so it is not itself rated.
							_stats.AddOrUpdate(stat.Key, stat, (k, old) => stat);
						}
					}

					// The interval is 1000 ms plus the loop's own work, so each rate covers
					// slightly more than one second.
					await Task.Delay(1000);
				}
			});
		}

		// IAgent

		public AgentInfo AgentInfo
		{
			get
			{
				return _info;
			}
		}

		public AgentInfo RetrieveInfo()
		{
			_logger.Verbose(String.Format("Retrieve Agent info: {0} ", _info.Name));
			return _info;
		}

		/// <summary>
		/// Returns null when no active update exists, when the package is unsigned, untrusted or
		/// fails verification, or when any step throws. The only non-null result has DoUpdate set
		/// to true.
		/// </summary>
		public Atlas.IT.Instrumentation.Communication.Data.UpdateInfo RetrieveUpdate()
		{
			_logger.LogMessage($"Check for Updates (Current Version: {_info.Version})");
			try
			{
				// The client is disposed when the method leaves this block, including on the early
				// null returns.
				using (var client = new Management.ClientSDK.Http.ManagedServiceClient(_config, _logger))
				{
					// Retrieve the update info
					Shared.Models.Update.UpdateInfo info = client.CheckUpdate();

					// No update is available, we are done
					if (info == null || info.IsActive == false)
					{
						_logger.Warning("No new update is available");
						return null;
					}

					// Updating the flag to Updating
					try
					{
						// Writes a status marker file under the common application data folder
						// before the download. A failure here is logged and the update continues.
						File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Atlas Development\\", "ATLASPrintService\\APSSTATUS"), "Updating");
						_logger.LogMessage("Updatethe flag to Updating");
					}
					catch (Exception e)
					{
						_logger.Error(e, "Failed to Update the file ");
					}

					// New update is available

					// Create a temporary folder
					string tmpFolder = Path.GetTempPath() + "\\" + Path.GetRandomFileName();
					// Each update gets a new, randomly named folder, which is returned as
					// SourcePath.
					Directory.CreateDirectory(tmpFolder);

					// Save to a file
					_logger.LogMessage($"Download new update {info.Id}, Version: {info.Version}, url: {info.DownloadLink}");
					// DownloadUpdate returns the local path of the package file that is opened
					// next.
					string packagefile = client.DownloadUpdate(info.Id);

					// Open the package
					_logger.LogMessage($"Extract package to {tmpFolder}");
					using (Package package = Package.Open(packagefile, FileMode.Open, FileAccess.ReadWrite))
					{
						// Verify signatures
						// A package without a signature origin is unsigned and is refused before the
						// signature manager is built (Mono has no PackageDigitalSignatureManager).
						PackageDigitalSignatureManager pdsm = package.GetRelationshipsByType("http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin").Any() ? new PackageDigitalSignatureManager(package) : null;
						if (pdsm == null || !pdsm.IsSigned)
						{
							_logger.Error($"Package is not signed: {packagefile}");
							return null;
						}
						else
						{
							_logger.LogMessage($"Verify package signature {packagefile}");
							// Passing false checks every signature instead of stopping at the
							// first failure. The result is examined only after the signer trust
							// check below.
							VerifyResult result = pdsm.VerifySignatures(false);
							// Only the first signature's signer certificate is checked for trust.
							PackageDigitalSignature certificate = pdsm.Signatures[0];
							bool trusted = false;
							try
							{
								// Bypass the "Incorrect Function in .net bug"
								// Ref: https://support.microsoft.com/en-us/help/4042994/
								trusted = ((System.Security.Cryptography.X509Certificates.X509Certificate2)pdsm.Signatures[0].Signer).Verify();
							}
							catch (System.Exception ex)
							{
								// An exception from Verify leaves trusted false, so the package is
								// refused just below.
								_logger.Warning($"Signing Certificate verification failed {certificate.Signer.Subject} , Exception : {ex.Message}");
							}

							// Both checks must pass. Trust is tested first, so an untrusted but
							// intact package is reported as untrusted.
							if (!trusted)
							{
								_logger.Error($"Signing Certificate is not trusted {certificate.Signer.Subject}");
								return null;
							}

							if (result != VerifyResult.Success)
							{
								_logger.Error($"Package signature is invalid: {result}");
								return null;
							}
						}

						// Extract
						foreach (PackagePart part in package.GetParts())
						{
							// Part URIs become paths relative to tmpFolder: "/bin/app.dll" turns
							// into "\bin\app.dll", and then "bin\app.dll" once the leading
							// backslash is stripped.
							string target = part.Uri.OriginalString.Replace('/', '\\');

							// Strip leading backslash
							if (target.StartsWith("\\"))
								target = target.Substring(1);

							// Check for system files
							if (target.ToLower().StartsWith("_rels") || target.ToLower().StartsWith("package"))
								continue;

							// Reaching here means the part's path does not start with _rels or
							// package, so relationship and package metadata parts are not
							// extracted.
							_logger.LogMessage("Extract file: " + target);
							// Nested part paths get their subfolders created below before the file
							// is written.
							target = Path.Combine(tmpFolder, target);

							// Create directory if missing
							if (!Directory.Exists(Path.GetDirectoryName(target)))
								Directory.CreateDirectory(Path.GetDirectoryName(target));

							// Create the file
							using (var fs = File.Create(target))
							{
								part.GetStream().CopyTo(fs, 4096);
							}
						}
					} // End using package


					// Null string settings become empty strings. Method is filled in after the
					// configuration merge and the server notification.
					var emergency = new Atlas.IT.Instrumentation.Communication.Data.UpdateEmergencyNotification()
					{
						EmailDestination = _config.EmergencyNotification.EmailDestination ?? "",
						EmailPassword = _config.EmergencyNotification.EmailPassword ?? "",
						EmailPort = _config.EmergencyNotification.EmailPort,
						EmailSender = _config.EmergencyNotification.EmailSender ?? "",
						EmailServer = _config.EmergencyNotification.EmailServer ?? "",
						EmailSSL = _config.EmergencyNotification.EmailSSL,
						EmailUsername = _config.EmergencyNotification.EmailUsername ?? "",
						EventLogNane = _config.EmergencyNotification.EventLogNane ?? "",
						EventLogSource = _config.EmergencyNotification.EventLogSource ?? "",
						PostDestination = _config.EmergencyNotification.PostDestination ?? "",
						PostURL = _config.EmergencyNotification.PostURL ?? ""
					};

					#region Update configuration
					// A ConfigMapping.xml shipped in the package triggers merging of the two named
					// config files. Without it, the packaged configs are used exactly as shipped.
					string configmapfile = $@"{tmpFolder}\ConfigMapping.xml";
					if (File.Exists(configmapfile))
					{
						// In the first file, entries are matched on the key attribute and take the
						// value attribute. In the second, they are matched on name and take
						// switchValue.
						UpdateAPSConfiguration(configmapfile, tmpFolder, "ATLASPrintService.exe", "key", "value");
						UpdateAPSConfiguration(configmapfile, tmpFolder, "ATLASPrintService.ExceptionHandling", "name", "switchValue");
					}
					#endregion

				
					// The server is told the agent is updating before the instructions are
					// returned. NotifyUpdateResult catches and logs its own errors, so a failed
					// report does not stop this method.
					var notificationResult = new UpdateResult();
					notificationResult.UpdateId = $"{info.Id}";
					notificationResult.Result = UpdateResultType.UPDATING;
					notificationResult.ResultText = "Agent is updating.";
					notificationResult.Exception = null;
					notificationResult.PackageVersion = info.Version;

                    NotifyUpdateResult(notificationResult);

					// Return the update info
                        switch (_config.EmergencyNotification.Method)
						{
							// Maps the configured method onto the communication library's enum by
							// name; any other value becomes UNKNOWN.
							case Shared.Models.ManagedService.EMERGENCY_NOTIF_TYPE.EMAIL_RELAY:
								emergency.Method = Atlas.IT.Instrumentation.Communication.Data.NOTIFICATION_TYPE.EMAIL_RELAY;
								break;
							case Shared.Models.ManagedService.EMERGENCY_NOTIF_TYPE.POST:
								emergency.Method = Atlas.IT.Instrumentation.Communication.Data.NOTIFICATION_TYPE.POST;
								break;
							case Shared.Models.ManagedService.EMERGENCY_NOTIF_TYPE.EMAIL:
								emergency.Method = Atlas.IT.Instrumentation.Communication.Data.NOTIFICATION_TYPE.EMAIL;
								break;
							default:
								emergency.Method = Atlas.IT.Instrumentation.Communication.Data.NOTIFICATION_TYPE.UNKNOWN;
								break;
						}



						// Comma lists become string lists with empty entries dropped, so
						// "a.dll,,b.dll" gives two items. InstallPath is the folder that contains
						// the service's install path.
						return new Atlas.IT.Instrumentation.Communication.Data.UpdateInfo
					{
						ComputedFiles = info.ComputedFilesList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
						Configs = info.ConfigFilesList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
						InstallPath = Path.GetDirectoryName(_info.Path),
						ServiceName = _info.Name,
						URL = info.DownloadLink,
						Version = info.Version,
						UpdateId = $"{info.Id}",
						DoUpdate = true,
						EmergencyNotification = emergency,
						SourcePath = tmpFolder
					};
				}
			}
			catch (Exception e)
			{
				_logger.Error(e, "Update Check failled");
				return null;
			}
		}

		/// <summary>
		/// Reads the server's record for the update id, sets State and Notes from the result, and
		/// writes the record back. Apart from a null argument, errors are logged and swallowed.
		/// </summary>
		public void NotifyUpdateResult(Atlas.IT.Instrumentation.Communication.Data.UpdateResult result)
		{
			if (result == null)
				throw new ArgumentNullException();

			StringBuilder resultText = new StringBuilder();

			// The current version components are logged as one multi-line block.
			resultText.AppendLine($"Major: {_info.Version.Major}");
			resultText.AppendLine($"Minor: {_info.Version.Minor}");
			resultText.AppendLine($"Build: {_info.Version.Build}");
			resultText.AppendLine($"Revision: {_info.Version.Revision}");
			resultText.AppendLine($"MajorRevision: {_info.Version.MajorRevision}");
			resultText.AppendLine($"MinorRevision: {_info.Version.MinorRevision}");

			_logger.LogMessage($"Receive Update results (Current Version: {resultText.ToString()})");
			// The id is parsed inside the try, so a non-numeric UpdateId is logged rather than
			// thrown to the caller. RetrieveUpdate formats a numeric id.
			try
			{
				// Get the update id back
				int id = int.Parse(result.UpdateId);

				using (var client = new Management.ClientSDK.Http.ManagedServiceClient(_config, _logger))
				{
					// Retrieve the current update info
					Shared.Models.Update.UpdateInfo info = client.GetUpdateInfo(id);

					// Set last result based on current update
					if (result.Result == UpdateResultType.FAILURE)
					{
						info.State = "FAILURE";
						// Notes take the form "<ResultText> [<ElapsedTime>]", and any exception
						// text is appended on a new line.
						info.Notes = result.ResultText + " [" + result.ElapsedTime + "]";

						if (!string.IsNullOrWhiteSpace(result.Exception))
						{
							info.Notes += Environment.NewLine + result.Exception;
						}

						_logger.Error($"{result.ResultText} [{result.ElapsedTime}]");

					}
					else if (result.Result == UpdateResultType.SUCCESS)
					{
						info.State = "SUCCESS";
						info.Notes = result.ResultText + " [" + result.ElapsedTime + "]";
						_logger.LogMessage($"{result.ResultText} [{result.ElapsedTime}]");
					}
					else if (result.Result == UpdateResultType.UPDATING)
					{
						info.State = "UPDATING";
						info.Notes = result.ResultText + " [" + result.ElapsedTime + "]";
						_logger.LogMessage($"{result.ResultText} [{result.ElapsedTime}]");
					}
					// Any other result type leaves State and Notes as they were read, and the
					// record is still written back.
					client.PutUpdateInfo(info);
				}
			}
			catch (Exception e)
			{
				_logger.Error(e, "Update notification failled");
			}
		}

		/// <summary>
		/// Returns the newest top_count errors in queue order. With 250 queued and top_count 100,
		/// skip is 150 and the last 100 are returned; a top_count of 0 returns an empty list.
		/// </summary>
		public IEnumerable<AgentError> RetrieveErrors(int top_count = 100, bool removeOnRead = false)
		{
			// Validate
			if (top_count < 0)
				throw new ArgumentOutOfRangeException("top_count");

			// Return top
			_logger.LogMessage($"Retrieve Errors ({top_count}/{_errors.Count})");

			// Interlocked.Exchange installs an empty queue and hands back the old one in one step,
			// so errors added concurrently land in the new queue.
			var errors = removeOnRead ? Interlocked.Exchange(ref _errors, new ConcurrentQueue<AgentError>()) : _errors;
			int skip = (errors.Count < top_count) ? 0 : errors.Count - top_count;
			// ToList copies the selected errors, so the caller gets a fixed list.
			return errors.Skip(skip).ToList();
		}

		public IEnumerable<AgentStatistics> RetrieveStatistics()
		{
			_logger.LogMessage($"Retrieve statistics {_stats.Count}");
			// ConcurrentDictionary.Values is a snapshot taken at call time and includes the
			// derived _perSec entries.
			return _stats.Values;
		}

		/// <summary>
		/// Throws ArgumentNullException for a blank name and ArgumentException when the name was
		/// never registered.
		/// </summary>
		public IEnumerable<string> RetrieveData(string name)
		{
			// Validate
			if (String.IsNullOrWhiteSpace(name))
				throw new ArgumentNullException("name");

			// Check the data

			_logger.LogMessage($"Retrieve data {name}");
			IEnumerable<string> data;
			if (!_data.TryGetValue(name, out data))
			{
				_logger.Error($"Unknown data requested: {name} ");
				throw new ArgumentException("Not found");
			}
			return data;
		}

		/// <summary>
		/// Matching is case-insensitive through ToUpper. TRACE_REFRESH is accepted and does nothing
		/// here, and any other command throws. The method is virtual, so subclasses can handle more
		/// commands.
		/// </summary>
		public virtual void ReceiveCommand(string command, string[] values)
		{
			// Validate
			if (String.IsNullOrWhiteSpace(command))
				throw new ArgumentNullException("command");

			// Build the value string
			StringBuilder sb = new StringBuilder();
			// Joins values with ", ", so {"a","b"} gives "a, b" and an empty array gives an empty
			// string.
			for (int i = 0, count = values.Length; i < count; i++)
			{
				sb.Append(values[i]);

				if (i + 1 == count)
					break;

				sb.Append(", ");
			}

			_logger.LogMessage($"Receive command {command}, values {sb.ToString()}");

			// Check if we know the command
			switch (command.ToUpper())
			{
				case "TRACE_REFRESH":
					break;

				default:
					_logger.Error($"Unknown command: {command}, {sb.ToString()}");
					throw new ArgumentException("Unknown command");
			}
		}

		/// <summary>
		/// Replaces the queue with a new empty one instead of draining it.
		/// </summary>
		public void ClearErrors()
		{
			_logger.LogMessage($"Clear error buffer ({_errors.Count})");
			_errors = new ConcurrentQueue<AgentError>();
		}

		// Public Methods

		public void AddNumberStat(string name, long value)
		{
			// The statistic must already be registered through RegisterStat. The stored
			// AgentStatistics object is changed in place, so the refresh loop sees the new value.
			AgentStatistics stats = null;
			_stats.TryGetValue(name, out stats);
			stats.Add(value);
		}

		public void IncrementStat(string name)
		{
			AgentStatistics stats = null;
			_stats.TryGetValue(name, out stats);
			stats.Increment();
		}

		public void DecrementStat(string name)
		{
			AgentStatistics stats = null;
			_stats.TryGetValue(name, out stats);
			stats.Decrement();
		}

		/// <summary>
		/// Registering an existing name keeps the existing counter and description. With
		/// is_refreshed, the name joins the refresh loop with a baseline of 0, so the first rate
		/// equals the counter's full value at that tick.
		/// </summary>
		public void RegisterStat(string name, string description = "", bool is_refreshed = false)
		{
			// Validate
			if (String.IsNullOrWhiteSpace(name))
				throw new ArgumentNullException("name");


			// Add the statistic
			_logger.LogMessage($"Register statistic: {name} ({description}) ");
			_stats.TryAdd(name, new AgentStatistics
			{
				Key = name,
				Value = 0,
				Description = description
			});

			if (is_refreshed)
				_refreshed_stats.TryAdd(name, 0);
		}

		/// <summary>
		/// Replaces any list already stored under name. Count and ElementAt enumerate the sequence
		/// repeatedly, so data must yield the same items on every enumeration.
		/// </summary>
		public void RegisterData(string name, IEnumerable<string> data)
		{
			var count = data.Count();
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < count; i++)
			{
				sb.Append(data.ElementAt(i));

				if (i + 1 == count)
					break;

				sb.Append(", ");
			}

			_logger.LogMessage($"Register data {name} {sb.ToString()} ");
			_data.AddOrUpdate(name, data, (k, v) => data);
		}

		/// <summary>
		/// Enqueues first and trims afterwards under myLock, so the queue can briefly exceed
		/// MAX_ERRORS. Trimming drops the oldest entries: at 1001 items, the first is removed.
		/// </summary>
		public void AddError(AgentError error)
		{
		   // Validate
		   if (error == null)
			  throw new ArgumentNullException();

			_logger.LogMessage($"Enqueue error {error.Message} ({_errors.Count} Existing)");

			// Append to errors
				_errors.Enqueue(error);


			// Check if we need to limit the queue by dequeuing the first one in the queue
			lock (myLock)
			{
				while (_errors.Count > MAX_ERRORS)
				{
					_logger.Verbose($"Dequeue old error ({_errors.Count}/{MAX_ERRORS}");
					AgentError old_error;
					_errors.TryDequeue(out old_error);
				}
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Nothing is released here; the refresh loop stops through the cancellation token.
		/// </summary>
		public void Dispose()
		{
		}

		#endregion

		#region Update

		/// <summary>
		/// Update configuration
		/// </summary>
		private void UpdateAPSConfiguration(string configmapfilename, string modifiedFolderPath, string configName, string keyAttribute, string valueAttribute)
		{
			// Merges the installed config into the packaged copy of configName.config. For each
			// EditConfigs node under ConfigMapping/configName, items marked override="Yes" take
			// the mapping's value, and the rest take the installed value, looked up by oldName
			// when that attribute is present.
			var configmap = new XmlDocument();
			configmap.Load(configmapfilename);

			// The installed config is read from the running program's base directory, and the new
			// one from the extracted folder.
			var currentConfigName = AppDomain.CurrentDomain.BaseDirectory + "\\" + configName + ".config";
			var modifiedAPSConfigName = modifiedFolderPath + "\\" + configName + ".config";

			// A backup of the packaged config, suffixed .config.bkp_ plus a yyyyMMddHHmmss
			// timestamp, is written beside it before any edits.
			File.Copy(modifiedAPSConfigName, modifiedFolderPath + "\\" + configName + ".config.bkp_" + DateTime.Now.ToString("yyyyMMddHHmmss"), true);

			var xmlModifiedDocument = new XmlDocument();
			xmlModifiedDocument.Load(modifiedAPSConfigName);

			var xmlExistingDocument = new XmlDocument();
			xmlExistingDocument.Load(currentConfigName);

			// Each EditConfigs node's path attribute is an XPath that selects the same parent
			// element in both documents.
			foreach (XmlNode configMap in configmap.SelectNodes(@"ConfigMapping/" + configName + "/EditConfigs"))
			{
				var configMapPath = configMap.Attributes["path"].Value;
				XmlNode xmlModifiedParentNode = xmlModifiedDocument.SelectSingleNode(configMapPath);
				XmlNode xmlExistingParentNode = xmlExistingDocument.SelectSingleNode(configMapPath);
				foreach (XmlNode configItemNode in configMap)
				{
					// Non-element children of the mapping node, such as comments, are ignored.
					if (configItemNode.NodeType == XmlNodeType.Element)
					{
						foreach (XmlNode modifiedItemNode in xmlModifiedParentNode.ChildNodes)
						{
							// Items are matched on the key attribute, and only the first match in
							// the packaged file is edited.
							if (modifiedItemNode.NodeType == XmlNodeType.Element && modifiedItemNode.Attributes[keyAttribute].Value == configItemNode.Attributes[keyAttribute].Value)
							{
								// override="Yes" forces the mapping's own value into the packaged
								// file.
								if (configItemNode.Attributes["override"].Value == "Yes")
								{
									modifiedItemNode.Attributes[valueAttribute].Value = configItemNode.Attributes[valueAttribute].Value;
									break;
								}
								else
								{
									String value = null;
									// oldName lets a renamed setting inherit the value stored
									// under its previous key.
									if (configItemNode.Attributes["oldName"] == null)
									{
										value = ExistingConfigValue(xmlExistingDocument, xmlExistingParentNode, configItemNode.Attributes[keyAttribute].Value, keyAttribute, valueAttribute);
									}
									else
									{
										value = ExistingConfigValue(xmlExistingDocument, xmlExistingParentNode, configItemNode.Attributes["oldName"].Value, keyAttribute, valueAttribute);
									}
									// When no installed value is found, the packaged default is
									// kept.
									if (value == null)
									{
										break;
									}

									// Carried-over values have surrounding whitespace trimmed.
									modifiedItemNode.Attributes[valueAttribute].Value = value.Trim();
									break;
								}
							}
						}
					}
				}
			}


			// Saved in place, overwriting the extracted file that the installer will use.
			xmlModifiedDocument.Save(modifiedAPSConfigName);
		}


		/// <summary>
		/// Returns the valueAttribute of the first element child of xmlParentNode whose
		/// keyAttribute equals configKeyValue, or null if none matches. xmlExistingDocument is not
		/// read.
		/// </summary>
		private string ExistingConfigValue(XmlDocument xmlExistingDocument, XmlNode xmlParentNode, String configKeyValue, string keyAttribute, string valueAttribute)
		{
			String value = null;
			foreach (XmlNode existingItemNode in xmlParentNode.ChildNodes)
			{
				if (existingItemNode.NodeType == XmlNodeType.Element && existingItemNode.Attributes[keyAttribute].Value == configKeyValue)
				{
					value = existingItemNode.Attributes[valueAttribute].Value;
					break;
				}
			}
			return value;
		}



		/// <summary>
		/// Upper bound on queued errors, enforced by AddError.
		/// </summary>
		private static readonly int MAX_ERRORS = 1000;

		#endregion

	}
}
