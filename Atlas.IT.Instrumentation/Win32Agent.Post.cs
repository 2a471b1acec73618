/*
 * Reports a failed agent update by posting a form to the setting's PostURL. From is the machine
 * name, To is PostDestination, and the Subject and Message name the agent, the error, the update
 * id and the current and next versions. Any failure while posting is traced as an error with event
 * id 3004 and rethrown.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using Atlas.IT.Instrumentation.Communication.Data;
using Atlas.IT.Instrumentation.Data;

namespace Atlas.IT.Instrumentation
{
  public partial class Win32Agent
  {
    private void SendPostEmergency(AgentInfo agent, UpdateEmergencyNotification setting, UpdateInfo info, Exception error)
    {
      _trace.TraceEvent(TraceEventType.Information, 3006, " Post notification to " + setting.PostURL);

      try
      {
        _trace.TraceEvent(TraceEventType.Verbose, 3006, " Send notification to " + setting.PostDestination + " from " + setting.PostURL);

        using (WebClient client = new WebClient())
        {
          var subject = "ERROR: Agent failled to update." + agent.Name;
          var body = new StringBuilder();

          body.AppendLine("Agent " + agent.Name + " failled to update.");
          // ToString gives the exception's type, message and stack trace, along with those of any
          // inner exceptions.
          body.AppendLine("Error: " + error.ToString());
          body.AppendLine("Update: " + info.UpdateId);
          body.AppendLine("Current Version: " + agent.Version);
          body.AppendLine("Next Version: " + info.Version);

          var values = new System.Collections.Specialized.NameValueCollection();
          values.Add("From", Environment.MachineName);
          values.Add("To", setting.PostDestination);
          values.Add("Subject", subject);
          values.Add("Message", body.ToString());
          // Sends the values form-urlencoded and blocks until the response arrives; an HTTP error
          // status throws WebException, which lands in the catch below.
          client.UploadValues(setting.PostURL, "POST", values);
        }
      }
      catch (Exception ex)
      {
        //serious problem
        _trace.TraceEvent(TraceEventType.Error, 3004, "Emergency notification Fatal error: " + ex);
        throw;
      }
    }
  }
}
