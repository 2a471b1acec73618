/*
 * Exposes agent endpoints as WMI instances of the Win32_Agent class and runs management tasks
 * against them. The enumerator and binder ask AgentEndpointManager for endpoints, connect to each,
 * read its runtime info into the probe properties, and store the endpoint in the new instance. The
 * task methods then use that stored endpoint: some forward a call over a fresh IAgent connection,
 * and others drive the Windows service directly. Update is the longest path: it stops the service,
 * backs up files, copies the new package in, restarts, and reports to the agent, with rollback and
 * emergency notification when a step fails. Trace event ids are grouped as 3xxx for tasks, 4xxx
 * for enumeration and 5xxx for binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Instrumentation;
using System.Text;
using System.IO;
using System.ServiceProcess;
using System.ServiceModel;
using System.Net.Mail;
using System.Net;
using System.Diagnostics;
using System.Collections;
using Atlas.IT.Instrumentation.Data;
using System.Threading;
using Atlas.IT.Instrumentation.Communication.Data;
using Atlas.IT.Instrumentation.Communication;

namespace Atlas.IT.Instrumentation
{
  [ManagementEntity(Name = "Win32_Agent")]
  public partial class Win32Agent
  {
    /// <summary>
    /// Connection info for the agent behind this instance, set only through the constructor. Every
    /// task checks it for null first and throws before its try block, so that exception reaches the
    /// WMI caller instead of becoming a return code.
    /// </summary>
    private AgentEndpoint _agent;
    /// <summary>
    /// Shared trace source taken from AgentEndpointManager, so task tracing goes to the same
    /// listeners as the endpoint manager's own tracing.
    /// </summary>
    private TraceSource _trace = AgentEndpointManager.Trace;

    /// <summary>
    /// Instances are built by EnumerateServiceHosts and GetInstance, which pass the endpoint they
    /// have just connected to and then fill the probe properties through initializers.
    /// </summary>
    public Win32Agent(AgentEndpoint agent)
    {
      _agent = agent;
    }

    /// <summary>
    /// Name of agent instance
    /// </summary>
    [ManagementKey]
    public string Name { get; set; }
    /// <summary>
    /// Version of Agent
    /// </summary>
    [ManagementProbe]
    public string Version { get; set; }
    /// <summary>
    /// Location of the agent instance
    /// </summary>
    [ManagementProbe]
    public string Path { get; set; }
    /// <summary>
    /// Process start time of agent
    /// </summary>
    [ManagementProbe]
    public DateTime StartTime { get; set; }

    
    /// <summary>
    /// State of the service process
    /// </summary>
    [ManagementProbe]
    public string State { get; set; }

    /// <summary>
    /// Agent Description
    /// </summary>
    [ManagementProbe]
    public string Description { get; set; }

    /// <summary>
    /// Opens a connection to the endpoint and asks the agent to clear its errors. Any failure
    /// during connect or the remote call is traced and returned as 1. A null endpoint is not in the
    /// try block and surfaces as an InstrumentationException.
    /// </summary>
    [ManagementTask]
    public int ClearErrors()
    {
      #region || Returns ||
      //0   : Success
      //1   : Unhandled Exception
      #endregion


      if (_agent == null)
      {
        _trace.TraceEvent(TraceEventType.Critical, 3001, "Missing agent connection info.");
        throw new InstrumentationException("Missing agent connection info.");
      }
      try
      {
        // The null coalescing applies to the whole concatenated string, and that string is never
        // null.
        _trace.TraceEvent(TraceEventType.Verbose, 3002, "Connect to endpoint: " + _agent.EndPoint ?? "");
        IAgent agent = AgentEndpointManager.ConnectEndpoint(_agent);

        _trace.TraceEvent(TraceEventType.Information, 3003, "Clear errors.");
        agent.ClearErrors();

        return 0;
      }
      catch (Exception ex)
      {
        _trace.TraceEvent(TraceEventType.Error, 3004, ex.ToString());
        return 1;
      }

    }


    /// <summary>
    /// Stops the agent's Windows service locally through ServiceController rather than through the
    /// endpoint connection. Only SERVICE agents are handled, and any other type throws inside the
    /// try, so it returns 1.
    /// </summary>
    [ManagementTask]
    public int Stop()
    {
      #region || Returns ||
      //0   : Success
      //1   : Unhandled Exception
      //2   : Service failled to stop
      #endregion


      if (_agent == null)
      {
        _trace.TraceEvent(TraceEventType.Critical, 3001, "Missing agent connection info.");
        throw new InstrumentationException("Missing agent connection info.");
      }
      try
      {
        _trace.TraceEvent(TraceEventType.Verbose, 3002, "Stop Agent: " + _agent.Name ?? "");
        if (_agent.Type == AGENT_TYPE.SERVICE)
        {
          // Case-insensitive match on service name. SingleOrDefault throws when two services
          // match; that exception, like "Service not found", is caught below and turns into return
          // code 1.
          ServiceController service = ServiceController.GetServices().SingleOrDefault(svc => svc.ServiceName.ToLower() == _agent.Name.ToLower());
          if (service == null)
            throw new InstrumentationException("Service not found");
          service.Stop();
          try
          {
            // Waits at most five minutes. A timeout is swallowed here on purpose, so the Refresh
            // and status check below decide the result and report it as 2 rather than 1.
            service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 5, 0));
          }
          catch (System.ServiceProcess.TimeoutException)
          { }
          // ServiceController caches Status, so Refresh is needed before the final check reads the
          // real state.
          service.Refresh();
          if (service.Status != ServiceControllerStatus.Stopped)
            return 2;

          return 0;
        }
        else
          throw new InstrumentationException("Agent type: " + _agent.Type + " not supported");
      }
      catch (Exception ex)
      {
        _trace.TraceEvent(TraceEventType.Error, 3004, ex.ToString());
        return 1;
      }

    }

    /// <summary>
    /// Full update cycle for a service agent: read current info and the pending update, check the
    /// emergency notification settings, stop the service, back up the installed files, copy the new
    /// files from SourcePath, restart, then report the result back to the agent. Errors after the
    /// service has stopped trigger a rollback from the backup. Errors during rollback or reporting
    /// fall to the outer catch, which sends the emergency notification and returns -503. Errors
    /// inside that notification escape to the outermost catch and return -555.
    /// </summary>
    [ManagementTask]
    public int Update()
    {
      #region || Returns ||
      //0     : Success
      //-555  : Really fatal uncaught exception
      //-511  : Invalid emergency notification settings
      //-510  : Missing emergency notification settings
      //-505  : Update failled before the service was stopped
      //-504  : Service failled to stop, cannot resume update
      //-503  : Update failled catastrophic error
      //-502  : Update failled but service restored
      //-501  : Update can't run on account with restricted rights
      //-500  : Update not required
      #endregion

      if (_agent == null)
      {
        _trace.TraceEvent(TraceEventType.Critical, 3001, "Missing agent connection info.");
        throw new InstrumentationException("Missing agent connection info.");
      }

      // These are declared outside the try blocks so the catch handlers can use them. backupPath
      // is reassigned later to the dated subfolder that the rollback restores from.
      string backupPath = string.Empty;
      UpdateInfo updateINFO = null;
      AgentInfo agentBEFORE = null;
      // Elapsed time since the task began, placed in every UpdateResult sent to the agent.
      Stopwatch watch = new Stopwatch();
      watch.Start();
      try
      {
        _trace.TraceEvent(TraceEventType.Verbose, 3002, "Check for updats Agent: " + _agent.Name ?? "");
        if (_agent.Type == AGENT_TYPE.SERVICE)
        {

          // Chooses the rollback strategy in the inner catch: false means nothing was changed on
          // disk, so only a failure report is sent; true means files may have been replaced and
          // must be restored.
          var serviceStopped = false;
          // Destination paths of files copied into the install folder, so the rollback can delete
          // them before restoring the backup. This removes files the update added that had no
          // backup copy.
          var tempFiles = new List<string>();
          try
          {
            var agent = AgentEndpointManager.ConnectEndpoint(_agent);

            // Captured before anything changes so the emergency notification can report the
            // version that was running.
            agentBEFORE = agent.RetrieveInfo();

            updateINFO = agent.RetrieveUpdate();

            // A null update or DoUpdate false returns -500 before any service or file is touched.
            if (updateINFO == null || !updateINFO.DoUpdate)
            {
              _trace.TraceEvent(TraceEventType.Information, 3006, " No new updates to install.");
              return -500;
            }

            // Emergency settings are required before the update runs: missing settings or the
            // UNKNOWN method return -510, and settings that fail validation return -511. Both
            // return before the service is stopped.
            if ((updateINFO.EmergencyNotification != null) && (updateINFO.EmergencyNotification.Method != NOTIFICATION_TYPE.UNKNOWN))
            {
              _trace.TraceEvent(TraceEventType.Information, 3006, " Verify emergency notification settings");
              if (!ValidateEmergencySettings(updateINFO.EmergencyNotification))
              {
                return -511;
              }


            }
            else
            {

              _trace.TraceEvent(TraceEventType.Error, 3006, " No emergency notification settings.");
              return -510;

            }



            // Backup root under the machine-wide application data folder, in a fixed subfolder per
            // service name. It ends with a separator, so Path.Combine below appends the backup
            // folder name directly.
            string backupFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Atlas Development\" + updateINFO.ServiceName) + @"\";

            _trace.TraceEvent(TraceEventType.Information, 3006, " Update agent " + _agent.Name + " to version: " + updateINFO.Version);

            // The service is looked up by the UpdateInfo service name, not the endpoint name. If
            // none matches, service stays null and Stop below throws while serviceStopped is still
            // false, so the failure path reports -505 without touching files.
            ServiceController service = ServiceController.GetServices().SingleOrDefault(svc => svc.ServiceName.ToLower() == updateINFO.ServiceName.ToLower());

            string bckFolderName = @"Update_backUp";
            backupPath = System.IO.Path.Combine(backupFolder, bckFolderName);

            try
            {
              if (!Directory.Exists(backupPath))
                Directory.CreateDirectory(backupPath);


              _trace.TraceEvent(TraceEventType.Verbose, 3006, " Stop Service: " + _agent.Name);
              service.Stop();
              _trace.TraceEvent(TraceEventType.Verbose, 3006, " Wait for service to stop.");
              // Blocks for up to five minutes. On timeout, -504 is returned straight from the try,
              // so no UpdateResult is sent to the agent.
              serviceStopped = WaitForServiceToStop(service);
              if (!serviceStopped)
              {
                // service has failled to stop.
                return -504;
              }

              // List the installed files
              var sourceFiles = Directory.GetFiles(updateINFO.InstallPath, "*.*", SearchOption.AllDirectories);

              // select files to back up
              var updateFiles = new List<string>();
              foreach (string fileToBackup in sourceFiles)
              {
                // Skips any file whose path holds a folder named like the backup folder, so an
                // earlier backup inside the install tree is not copied again. The match is
                // case-sensitive.
                if (!fileToBackup.Contains(@"\" + bckFolderName + @"\"))
                {
                  string fileName = System.IO.Path.GetFileName(fileToBackup);

                  // A file is backed up only if it would also be replaced. Config files are kept
                  // unless OverwriteConfigs is set, and computed files are kept unless
                  // DeleteComputedFiles is set. Example: with Configs holding "app.config" and
                  // OverwriteConfigs false, "App.Config" is skipped, because names are compared
                  // lowercased.
                  if (!updateINFO.Configs.Any(cf => cf.ToLower() == fileName.ToLower()) || updateINFO.OverwriteConfigs)
                    if (!updateINFO.ComputedFiles.Any(cf => cf.ToLower() == fileName.ToLower()) || updateINFO.DeleteComputedFiles)
                      updateFiles.Add(fileToBackup);
                }
              }

              // Cleanup backup folder
              if (Directory.Exists(backupPath))
              {
                // Empties the backup root so only the current update's backup exists. The rollback
                // restores every file found under the dated folder, so leftover files would be
                // restored too.
                DirectoryInfo backupDirectory = new DirectoryInfo(backupPath);
                // Remove all files from directory.
                foreach (FileInfo file in backupDirectory.GetFiles())
                  file.Delete();
                // Remove all directories from backup folder.
                foreach (DirectoryInfo dir in backupDirectory.GetDirectories())
                  dir.Delete(true);
              }

              // Create backup folder for this update.
              backupPath = System.IO.Path.Combine(backupPath, DateTime.Now.ToString("yyyy-MM-dd"));
              // Dated subfolder, for example Update_backUp\2024-05-01. It is created after the
              // cleanup above, so it starts empty.
              Directory.CreateDirectory(backupPath);

              _trace.TraceEvent(TraceEventType.Verbose, 3006, " Backup files to  " + backupPath);
              foreach (string file in updateFiles)
              {
                //matching line
                string dest = file.ToLower().Replace(updateINFO.InstallPath.ToLower(), backupPath);
                string dstDir = System.IO.Path.GetDirectoryName(dest);

                if (!Directory.Exists(dstDir))
                  Directory.CreateDirectory(dstDir);

                _trace.TraceEvent(TraceEventType.Verbose, 3006, " Backup: " + file);
                // No overwrite flag is passed. This relies on the dated folder having been emptied
                // and created just above.
                File.Copy(file, dest);
               
              }

              _trace.TraceEvent(TraceEventType.Verbose, 3006, " Copy files to  " + updateINFO.InstallPath);
              var newFiles = Directory.GetFiles(updateINFO.SourcePath, "*.*", SearchOption.AllDirectories);

              foreach (string newPath in newFiles)
              {
                //matching line
                string dest = newPath.ToLower().Replace(updateINFO.SourcePath.ToLower(), updateINFO.InstallPath);
                string dstDir = System.IO.Path.GetDirectoryName(dest);
                string fileName = System.IO.Path.GetFileName(dest);

                // Same config and computed-file rules as the backup selection, so files are
                // overwritten only when their originals were backed up.
                if (!updateINFO.Configs.Any(cf => cf.ToLower() == fileName.ToLower()) || updateINFO.OverwriteConfigs)
                  if (!updateINFO.ComputedFiles.Any(cf => cf.ToLower() == fileName.ToLower()) || updateINFO.DeleteComputedFiles)
                  {
                    if (!Directory.Exists(dstDir))
                      Directory.CreateDirectory(dstDir);

                    _trace.TraceEvent(TraceEventType.Verbose, 3006, " Copy: " + newPath);

                    //copy
                    File.Copy(newPath, dest, true);

                    //Keep track of files
                    tempFiles.Add(dest);

                  }
              }

              _trace.TraceEvent(TraceEventType.Verbose, 3006, " Start Service:  " + _agent.Name);
              service.Start();
              _trace.TraceEvent(TraceEventType.Verbose, 3006, " Wait for service to start.");
              // The return value is not checked. A service still starting after 30 seconds
              // continues to the reconnect, and a failure there falls to the rollback branch.
              WaitForServiceToStart(service);

              _trace.TraceEvent(TraceEventType.Verbose, 3006, " Cleanup Source files:  " + updateINFO.SourcePath);


              // Failure to delete the package source does not fail the update. It only appends a
              // note to the success text.
              string cleanResult = "";
              try
              {
                var sourceFileList = Directory.GetFiles(updateINFO.SourcePath, "*.*", SearchOption.AllDirectories);

                foreach (string newPath in sourceFileList)
                {
                  _trace.TraceEvent(TraceEventType.Verbose, 3006, " Delete: " + newPath);
                  File.Delete(newPath);
                }
              }
              catch (Exception ex)
              {
                cleanResult = " Temp. CleanUp error ignored.";
                _trace.TraceEvent(TraceEventType.Error, 3006, " Can't cleanup the temp. Files. Error Ignored." + ex);
              }


              _trace.TraceEvent(TraceEventType.Verbose, 3006, " Reconnect Endpoint:  " + _agent.Name);

              // A fresh connection is needed because the service was restarted. It is tried once
              // more if the first channel comes back faulted.
              agent = AgentEndpointManager.ConnectEndpoint(_agent);

              if ((agent as ICommunicationObject).State == CommunicationState.Faulted)
                agent = AgentEndpointManager.ConnectEndpoint(_agent);

              var agentAFTER = agent.RetrieveInfo();

              _trace.TraceEvent(TraceEventType.Information, 3006, " Agent Updated  " + agentAFTER.Name + " with version: " + agentAFTER.Version ?? "");

              // Success report, sent to the restarted agent so the result reflects the new
              // version.
              var result = new UpdateResult()
              {
                UpdateId = updateINFO.UpdateId,
                ElapsedTime = watch.Elapsed,
                Result = UpdateResultType.SUCCESS,
                ResultText = "Agent updated successfully to version: " + agentAFTER.Version + Environment.NewLine + cleanResult,
                Exception = null,
                PackageVersion = updateINFO.Version
              };


              _trace.TraceEvent(TraceEventType.Verbose, 3006, " Notify Update results:  " + _agent.Name + ", Type: " + result.Result);
              agent.NotifyUpdateResult(result);
              return 0;
            }
            catch (Exception ex)
            {

              _trace.TraceEvent(TraceEventType.Error, 3006, " UPDATE ERROR: " + ex);

              // serviceStopped false means the failure came before or while stopping the service,
              // so no files were changed and only a failure report is needed. If reconnecting or
              // reporting throws here, the outer catch handles it as a fatal error.
              if (serviceStopped == false)
              {
                //service did not stop, no update has been possible
                // fatal error
                //Notify update results
                _trace.TraceEvent(TraceEventType.Verbose, 3006, " Reconnect Endpoint:  " + _agent.Name);

                agent = AgentEndpointManager.ConnectEndpoint(_agent);

                if ((agent as ICommunicationObject).State == CommunicationState.Faulted)
                  agent = AgentEndpointManager.ConnectEndpoint(_agent);

                var agentAFTER = agent.RetrieveInfo();

                _trace.TraceEvent(TraceEventType.Information, 3006, " Agent failed to update " + agentAFTER.Name + " with version: " + agentAFTER.Version ?? "");

                var result = new UpdateResult()
                {
                  UpdateId = updateINFO.UpdateId,
                  ElapsedTime = watch.Elapsed,
                  Result = UpdateResultType.FAILURE,
                  ResultText = "Update failed ",
                  Exception = ex.ToString(),
                  PackageVersion = updateINFO.Version
                };
                // Matches the inner exception message text exactly to detect missing rights, for
                // example when Stop is refused. Only then is -501 returned instead of -505.
                var accessDenied = ex.InnerException != null && ex.InnerException.Message == "Access is denied";
                if (accessDenied)
                {
                  result = new UpdateResult()
                  {
                    UpdateId = updateINFO.UpdateId,
                    ElapsedTime = watch.Elapsed,
                    Result = UpdateResultType.FAILURE,
                    ResultText = "Update failed: Access denied (Verify UAC)",
                    PackageVersion = updateINFO.Version,
                    Exception = ex.ToString(),
                  };
                }

                _trace.TraceEvent(TraceEventType.Verbose, 3006, " Notify Update results:  " + _agent.Name + ", Type: " + result.Result);
                agent.NotifyUpdateResult(result);

                if (accessDenied)
                  return -501;
                else
                  return -505;
              }
              else
              {
                // Update error but service should have been restarted
                // Restore backup if possible and restart.

                if (service.Status == ServiceControllerStatus.StartPending)
                {
                  _trace.TraceEvent(TraceEventType.Verbose, 3006, " Wait for service to start.");
                  WaitForServiceToStart(service);
                }

                if (service.Status == ServiceControllerStatus.StopPending)
                {
                  _trace.TraceEvent(TraceEventType.Verbose, 3006, " Wait for service to stop.");
                  WaitForServiceToStop(service);
                }

                if (service.Status == ServiceControllerStatus.Running)
                {
                  _trace.TraceEvent(TraceEventType.Verbose, 3006, " Stop Service: " + _agent.Name);
                  service.Stop();
                  _trace.TraceEvent(TraceEventType.Verbose, 3006, " Wait for service to stop.");
                  WaitForServiceToStop(service);
                }

                // If the service is still not Stopped after these waits, the exception goes to the
                // outer catch, which sends the emergency notification and returns -503.
                service.Refresh();
                if (service.Status != ServiceControllerStatus.Stopped)
                  throw new Exception("Service is stuck in " + service.Status + " state.");

                _trace.TraceEvent(TraceEventType.Verbose, 3006, " Remove copied files to  " + updateINFO.InstallPath);
                // Deletes the files that were copied in. IO errors are only traced, and the
                // restore below overwrites the same paths anyway.
                foreach (string file in tempFiles)
                {
                  try
                  {
                    File.Delete(file);
                  }
                  catch (IOException iox)
                  {
                    _trace.TraceEvent(TraceEventType.Error, 3006, " Can't remove: " + file + " " + iox);
                  }
                }

                // Restore files
                _trace.TraceEvent(TraceEventType.Verbose, 3006, " Restore files to  " + updateINFO.InstallPath);
                // backupPath is the dated folder when the failure came after it was created, so
                // only the files backed up for this update are restored.
                var backupFiles = Directory.GetFiles(backupPath, "*.*", SearchOption.AllDirectories);

                foreach (string file in backupFiles)
                {
                  //matching line
                  string dest = file.ToLower().Replace(backupPath.ToLower(), updateINFO.InstallPath);

                  _trace.TraceEvent(TraceEventType.Verbose, 3006, " Restore: " + file);
                  try
                  {
                    if (!Directory.Exists(System.IO.Path.GetDirectoryName(dest)))
                      Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest));

                    // Overwrite is allowed because a file whose delete failed above may still be
                    // present.
                    File.Copy(file, dest, true);
                  }
                  catch (IOException iox)
                  {
                    _trace.TraceEvent(TraceEventType.Error, 3006, " Can't restore: " + file + " " + iox);
                  }

                }

                _trace.TraceEvent(TraceEventType.Verbose, 3006, " Start Service:  " + _agent.Name);
                service.Start();
                _trace.TraceEvent(TraceEventType.Verbose, 3006, " Wait for service to start.");
                WaitForServiceToStart(service);

                _trace.TraceEvent(TraceEventType.Verbose, 3006, " Reconnect Endpoint:  " + _agent.Name);

                // The service was restarted on the old files, so a new connection is made to
                // report the restored version.
                agent = AgentEndpointManager.ConnectEndpoint(_agent);

                if ((agent as ICommunicationObject).State == CommunicationState.Faulted)
                  agent = AgentEndpointManager.ConnectEndpoint(_agent);

                var agentRESTORED = agent.RetrieveInfo();

                _trace.TraceEvent(TraceEventType.Information, 3006, " Agent Restored  " + agentRESTORED.Name + " with version: " + agentRESTORED.Version ?? "");

                // Create update result
                var result = new UpdateResult()
                {
                  UpdateId = updateINFO.UpdateId,
                  ElapsedTime = watch.Elapsed,
                  Result = UpdateResultType.FAILURE,
                  ResultText = "Update failed and files restored to version:" + agentRESTORED.Version + Environment.NewLine + ex.Message,
                  Exception = ex.ToString(),
                  PackageVersion = updateINFO.Version
                };

                _trace.TraceEvent(TraceEventType.Verbose, 3006, " Notify Update results:  " + _agent.Name + ", Type: " + result.Result);
                agent.NotifyUpdateResult(result);
                // -502 means the update failed but the old files were put back and the service was
                // started again.
                return -502;
              }


            }
          }
          catch (Exception ex)
          {
            // Reached when the rollback or a failure report itself throws. The agent may be
            // unreachable at this point, so notification goes out of band instead.
            _trace.TraceEvent(TraceEventType.Error, 3004, "Fatal Update Error" + ex);

            // I know very fatal notify somehow....
            if (agentBEFORE != null && updateINFO != null)
            {
              _trace.TraceEvent(TraceEventType.Information, 3006, " Fatal Update Error, Send Notification:  " + _agent.Name + " to " + updateINFO.EmergencyNotification.Method);
              // The send methods rethrow on error. A failed notification therefore escapes this
              // catch and is returned as -555 by the outermost handler.
              if (updateINFO.EmergencyNotification.Method == NOTIFICATION_TYPE.POST)
                SendPostEmergency(agentBEFORE, updateINFO.EmergencyNotification, updateINFO, ex);
              else if (updateINFO.EmergencyNotification.Method == NOTIFICATION_TYPE.EMAIL)
                SendEmailEmergency(agentBEFORE, updateINFO.EmergencyNotification, updateINFO, ex);
              else if (updateINFO.EmergencyNotification.Method == NOTIFICATION_TYPE.EMAIL_RELAY)
                SendEmailRelayEmergency(agentBEFORE, updateINFO.EmergencyNotification, updateINFO, ex);

            }
            return -503;
          }


        }
        else
          throw new InstrumentationException("Agent type: " + _agent.Type + " not supported");
      }
      catch (Exception ex)
      {
        // Last-resort handler for unsupported agent types, null-derived errors outside the inner
        // try, and notification failures.
        _trace.TraceEvent(TraceEventType.Error, 3004, "Fatal Update Error" + ex);
        return -555;
      }
    }

    /// <summary>
    /// Checks only the fields needed by the chosen method. Email and email relay need destination,
    /// sender and server, and POST needs destination and URL. Any other method value passes with
    /// true. The first missing field is traced and returns false.
    /// </summary>
    private bool ValidateEmergencySettings(UpdateEmergencyNotification setting)
    {
      switch (setting.Method)
      {
        case NOTIFICATION_TYPE.EMAIL:
        case NOTIFICATION_TYPE.EMAIL_RELAY:
          {
            if (String.IsNullOrWhiteSpace(setting.EmailDestination))
            {
              _trace.TraceEvent(TraceEventType.Error, 3006, " EmailDestination is required.");
              return false;
            }

            if (String.IsNullOrWhiteSpace(setting.EmailSender))
            {
              _trace.TraceEvent(TraceEventType.Error, 3006, " EmailSender is required.");
              return false;
            }

            if (String.IsNullOrWhiteSpace(setting.EmailServer))
            {
              _trace.TraceEvent(TraceEventType.Error, 3006, " EmailServer is required.");
              return false;
            }

            break;
          }
        case NOTIFICATION_TYPE.POST:
          {
            //PostDestination
            //PostURL
            if (String.IsNullOrWhiteSpace(setting.PostDestination))
            {
              _trace.TraceEvent(TraceEventType.Error, 3006, " PostDestination is required.");
              return false;
            }

            if (String.IsNullOrWhiteSpace(setting.PostURL))
            {
              _trace.TraceEvent(TraceEventType.Error, 3006, " PostURL is required.");
              return false;
            }
            break;
          }
      }

      return true;
    }

    /// <summary>
    /// Sends an HTML mail over SMTP using the server, port, SSL flag and optional credentials from
    /// the settings. Credentials are set only when a user name is given. Errors are traced and
    /// rethrown so the caller's outer handler sees them.
    /// </summary>
    private void SendEmailEmergency(AgentInfo agent, UpdateEmergencyNotification setting, UpdateInfo info, Exception error)
    {
      try
      {
        using var smtp = new SmtpClient(setting.EmailServer, setting.EmailPort);
        if (setting.EmailSSL)
          smtp.EnableSsl = true;
        if (!String.IsNullOrWhiteSpace(setting.EmailUsername))
          smtp.Credentials = new NetworkCredential(setting.EmailUsername, setting.EmailPassword);

        using (MailMessage mail = new MailMessage())
        {
          var subject = "Agent update failled: " + agent.Name;
          // Plain lines with the agent name, update id, both versions and the full exception. They
          // are inserted into the HTML body after the heading.
          var message = new StringBuilder();

          message.AppendLine("Agent " + agent.Name + " failled to update.");
          message.AppendLine("Update: " + info.UpdateId);
          message.AppendLine("Current Version: " + agent.Version);
          message.AppendLine("Next Version: " + info.Version);
          message.AppendLine("Error: " + error.ToString());


          mail.From = new System.Net.Mail.MailAddress(setting.EmailSender);
          var body = new StringBuilder();
          body.AppendLine("<h2>" + subject + "</h2>");
          body.Append(message);

          body.AppendLine("<p>");
          body.AppendLine("<hr/>");
          // The footer identifies the machine, the local time and the Windows account running the
          // provider, which may differ from the agent's account.
          body.AppendLine("Host:\t\t" + Environment.MachineName + "<br/>");
          body.AppendLine("Time:\t\t" + DateTime.Now.ToString() + "<br/>");
          body.AppendLine("User:\t\t" + System.Security.Principal.WindowsIdentity.GetCurrent().Name + "<br/>");
          body.AppendLine("<hr/>");
          body.AppendLine("</p>");
          mail.Body = body.ToString();
          mail.IsBodyHtml = true;
          mail.To.Add(setting.EmailDestination);
          mail.Subject = "[" + Environment.MachineName + "] " + subject;

          smtp.Send(mail);

        }


      }
      catch (Exception ex)
      {
        //serious problem
        _trace.TraceEvent(TraceEventType.Error, 3004, "Emergency notification Fatal error: " + ex);

        throw;
      }
    }

    /// <summary>
    /// Relays the notification as an HTTP form POST. EmailServer is used as the target URL, and
    /// sender, recipient, subject and message are sent as form fields for the remote side to mail.
    /// Errors are traced and rethrown.
    /// </summary>
    private void SendEmailRelayEmergency(AgentInfo agent, UpdateEmergencyNotification setting, UpdateInfo info, Exception error)
    {
      _trace.TraceEvent(TraceEventType.Information, 3006, " Email relay notification to " + setting.EmailServer);

      try
      {
        _trace.TraceEvent(TraceEventType.Verbose, 3006, " Send notification to " + setting.EmailDestination + " from " + setting.EmailSender);

        using (WebClient client = new WebClient())
        {
          var subject = "ERROR: Agent failled to update." + agent.Name;
          var body = new StringBuilder();

          body.AppendLine("Agent " + agent.Name + " failled to update.");
          body.AppendLine("Error: " + error.ToString());
          body.AppendLine("<hr/>");
          body.AppendLine("Update: " + info.UpdateId);
          body.AppendLine("Current Version: " + agent.Version);
          body.AppendLine("Next Version: " + info.Version);

          var values = new System.Collections.Specialized.NameValueCollection();
          values.Add("From", setting.EmailSender);
          values.Add("To", setting.EmailDestination);
          values.Add("Subject", subject);
          values.Add("Message", body.ToString());
          // UploadValues sends the collection form-urlencoded with the POST verb. The response
          // body is ignored.
          client.UploadValues(setting.EmailServer, "POST", values);
        }


      }
      catch (Exception ex)
      {
        //serious problem
        _trace.TraceEvent(TraceEventType.Error, 3004, "Emergency notification Fatal error: " + ex);
        throw;
      }
    }

    /// <summary>
    /// Wait 5 minutes for service to stop
    /// </summary>
    /// <param name="service"></param>

    private bool WaitForServiceToStop(ServiceController service)
    {
      // Status is cached by ServiceController, so it is refreshed before the first check and after
      // each sleep.
      service.Refresh();
      var counter = 0;
      // Thirty polls of ten seconds each make a ceiling of 300 seconds, which is five minutes.
      var maxnumber = 30 * 1;//5 minutes
      while (counter < maxnumber && service.Status != ServiceControllerStatus.Stopped)
      {
        Thread.Sleep(10000);
        counter++;
        service.Refresh();
      }
      // The result comes from the final refreshed status, so a service that stops on the last poll
      // still returns true.
      if (service.Status != ServiceControllerStatus.Stopped)
      {
        _trace.TraceEvent(TraceEventType.Error, 3006, " Service Stop timeout expired");
        return false;
      }
      else
        return true;
    }

    /// <summary>
    /// Wait for 30 seconds for service to start
    /// </summary>
    /// <param name="service"></param>

    private bool WaitForServiceToStart(ServiceController service)
    {
      // Refreshes first so a service already running returns at once without sleeping.
      service.Refresh();
      var counter = 0;
      // Thirty polls of one second each give about 30 seconds.
      var maxnumber = 30 * 1;//30 seconds
      while (counter < maxnumber && service.Status != ServiceControllerStatus.Running)
      {
        Thread.Sleep(1000);
        counter++;
        service.Refresh();
      }

      // The result follows the counter rather than a final status check. A service that reaches
      // Running only on the thirtieth poll ends with the counter at 30 and returns false.
      if (counter >= maxnumber)
      {
        _trace.TraceEvent(TraceEventType.Error, 3006, " Service Start timeout expired");
        return false;
      }
      else
        return true;
    }

    /// <summary>
    /// Fetches the named data set from the agent and returns it through the out parameter. It
    /// returns 0 on success, 2 when the agent raises an ArgumentException (treated as data not
    /// found), and 1 for any other error. Values is always assigned, as an empty array on failure.
    /// </summary>
    [ManagementTask]
    public int RetrieveData([ManagementName("Key")] string name, [ManagementName("Values")] out string[] values)
    {
      /*###  2 : DataNotFound**/

      if (_agent == null)
      {
        _trace.TraceEvent(TraceEventType.Critical, 3001, "Missing agent connection info.");
        throw new InstrumentationException("Missing agent connection info.");
      }
      if (string.IsNullOrWhiteSpace(name))
        throw new InstrumentationException("name");

      try
      {
        _trace.TraceEvent(TraceEventType.Verbose, 3002, "Connect to endpoint: " + _agent.EndPoint ?? "");
        IAgent agent = AgentEndpointManager.ConnectEndpoint(_agent);
        _trace.TraceEvent(TraceEventType.Information, 3003, "Collect Data: " + name);
        var list = agent.RetrieveData(name);

        // Materialized into an array because WMI out parameters need a concrete array.
        values = list.ToArray();

        return 0;
      }
      catch (ArgumentException ex)
      {
        _trace.TraceEvent(TraceEventType.Error, 3005, "Data not found: " + name, ex);
        values = new string[0];


        return 2;
      }
      catch (Exception ex)
      {
        _trace.TraceEvent(TraceEventType.Error, 3004, ex.ToString());
        values = new string[0];
        return 1;
      }
    }

    /// <summary>
    /// Forwards a command and its values to the agent. A return of 0 means the call returned
    /// without error, 2 means the agent raised an ArgumentException for an unknown command, and 1
    /// means any other failure. A blank command throws before connecting.
    /// </summary>
    [ManagementTask]
    public int SendCommand([ManagementName("Command")] string command, [ManagementName("Values")] string[] values)
    {
      #region || Returns ||
      //0     : Ordered
      //1     : Unhandled Exception
      //2     : Command not recognized
      #endregion

      if (_agent == null)
      {
        _trace.TraceEvent(TraceEventType.Critical, 3001, "Missing agent connection info.");
        throw new InstrumentationException("Missing agent connection info.");
      }

      if (string.IsNullOrWhiteSpace(command))
        throw new InstrumentationException("command");

      try
      {
        _trace.TraceEvent(TraceEventType.Verbose, 3002, "Connect to endpoint: " + _agent.EndPoint ?? "");
        IAgent agent = AgentEndpointManager.ConnectEndpoint(_agent);
        _trace.TraceEvent(TraceEventType.Information, 3003, "Send Command: " + command);
        agent.ReceiveCommand(command, values);

        return 0;
      }
      catch (ArgumentException ex)
      {
        _trace.TraceEvent(TraceEventType.Error, 3005, "Command not found: " + command + " " + ex.Message);
        return 2;

      }
      catch (Exception ex)
      {
        _trace.TraceEvent(TraceEventType.Error, 3004, ex.ToString());
        return 1;
      }
    }


    /// <summary>
    /// WMI enumeration of Win32_Agent. Only endpoints whose State is exactly "Running" are listed,
    /// and each one is connected to so its runtime info can be read. A failure on any single
    /// endpoint aborts the whole enumeration with an InstrumentationException rather than skipping
    /// that agent.
    /// </summary>
    [ManagementEnumerator]
    public static IEnumerable EnumerateServiceHosts()
    {
      var trace = AgentEndpointManager.Trace;
      try
      {
        trace.TraceEvent(TraceEventType.Information, 4001, "Enumerate Instances of Win32_Agent");

        List<Win32Agent> list = new List<Win32Agent>();
        trace.TraceEvent(TraceEventType.Verbose, 4002, "List all active endpoints");
        var endpoints = AgentEndpointManager.ListAgentEndpoint();
        // With no endpoints, an empty list is returned without connecting.
        if (endpoints == null || endpoints.Count() == 0)
          return list;

        // The query is deferred, so the count trace and the foreach each evaluate the filter over
        // the endpoints.
        var runningEndpoints = endpoints.Where(sv => sv.State == "Running");
        trace.TraceEvent(TraceEventType.Verbose, 4003, "Active agents found: " + runningEndpoints.Count());

        foreach (var agentEndpoint in runningEndpoints)
        {
          trace.TraceEvent(TraceEventType.Verbose, 4005, "Connect to: " + agentEndpoint.EndPoint);
          var agent = AgentEndpointManager.ConnectEndpoint(agentEndpoint);

          trace.TraceEvent(TraceEventType.Verbose, 4006, "Retrieve runtime info");
          var info = agent.RetrieveInfo();

          // State is filled with the literal "Running", which matches the filter above.
          Win32Agent win32Agent = new Win32Agent(agentEndpoint)
          {
            Description = info.Description,
            Name = agentEndpoint.Name,
            Path = info.Path,
            Version = info.Version.ToString(),
            StartTime = info.StartTime,
            State = "Running",
          };
          list.Add(win32Agent);

        }
        trace.TraceEvent(TraceEventType.Information, 4007, "Instances found: " + list.Count());

        return list;
      }
      catch (Exception ex)
      {
        trace.TraceEvent(TraceEventType.Error, 4008, ex.ToString());

        throw new InstrumentationException(ex);
      }

    }



    /// <summary>
    /// WMI binding by the Name key: looks up a single endpoint, connects to it and builds one
    /// instance. A missing endpoint throws InstanceNotFoundException inside the try, so the catch
    /// passes it to the caller wrapped in an InstrumentationException.
    /// </summary>
    [ManagementBind]
    public static Win32Agent GetInstance([ManagementName("Name")] string name)
    {
      var trace = AgentEndpointManager.Trace;
      if (string.IsNullOrWhiteSpace(name))
        throw new InstrumentationException("name");

      try
      {

        trace.TraceEvent(TraceEventType.Information, 5001, "Get Instances of Win32Agent with: " + name);

        // Looked up without a running-state filter, unlike the enumerator, but the built instance
        // still reports State as "Running".
        var agentEndpoint = AgentEndpointManager.SelectAgentEndpoint(name);

        if (agentEndpoint == null)
          throw new InstanceNotFoundException();

        trace.TraceEvent(TraceEventType.Verbose, 5005, "Connect to: " + agentEndpoint.EndPoint);
        var agent = AgentEndpointManager.ConnectEndpoint(agentEndpoint);

        trace.TraceEvent(TraceEventType.Verbose, 5006, "Retrieve runtime info");
        // The agent must answer RetrieveInfo for the bind to succeed, so an unreachable agent
        // cannot be bound even though its endpoint exists.
        var info = agent.RetrieveInfo();

        Win32Agent win32Agent = new Win32Agent(agentEndpoint)
        {
          Description = info.Description,
          Name = agentEndpoint.Name,
          Path = info.Path,
          Version = info.Version.ToString(),
          StartTime = info.StartTime,
          State = "Running",
        };

        trace.TraceEvent(TraceEventType.Information, 5007, "Instance found: " + win32Agent.Name);

        return win32Agent;
      }
      catch (Exception ex)
      {
        trace.TraceEvent(TraceEventType.Error, 5008, ex.ToString());
        throw new InstrumentationException(ex);
      }
    }


  }
}
