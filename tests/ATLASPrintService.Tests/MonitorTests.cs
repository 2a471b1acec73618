/*
 * Exercises the tray monitor's ConfigManagement class and the monitor launcher against the service
 * that ApiFixture runs. The class is loaded by name and its members, public or not, are reached by
 * reflection. The constructor first writes the fixture's port into the service configuration in
 * the build folder, where the monitor reads it. The settings tests check the default PDF folder
 * through that service, and each test that changes it puts the fixture's folder back. The launcher
 * test needs a status file saying "Updated" and a running X display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using RenvaVik.Common.Models;
using Xunit;

namespace ATLASPrintService.Tests
{
    /// <summary>The tray monitor's classes and the launcher, against the running service (an X display is needed).</summary>
    public class MonitorTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// Type.GetType with an assembly-qualified name loads APSClientMonitor from the build
        /// folder; if it cannot be found the result is null and every test fails.
        /// </summary>
        private readonly Type _configManagement = Type.GetType("APSClientMonitor.ClientMonitorImplementation.ConfigManagement, APSClientMonitor");

        public MonitorTests(ApiFixture api)
        {
            _api = api;
            // The monitor reads the service's port from the service's configuration beside it.
            Hosts.SetAppSettings(Path.Combine(Hosts.BuildDir, "ATLASPrintService.exe.config"), "ListenerPort", new Uri(api.Url).Port.ToString());
        }

        private object Invoke(object target, string method, params object[] args)
        {
            // Finds an instance method by name, public or not; the method's own exceptions reach
            // the test wrapped in TargetInvocationException.
            return _configManagement.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        [Fact]
        public void ConfigManagementReadsAndChangesTheDefaultPdfDirectoryOfTheService()
        {
            // Passing true lets Activator use a non-public constructor.
            object config = Activator.CreateInstance(_configManagement, true);
            Assert.Equal(_api.PdfFolder, _configManagement.GetProperty("defaultPDFDirPath").GetValue(config));
            string other = Directory.CreateDirectory(Path.Combine(_api.PdfFolder, "monitor")).FullName;
            try
            {
                var response = (Response<string>)Invoke(config, "SetSpsDefaultConfig", new KeyValuePair<string, string>("Default_PDF_Directory", other));
                Assert.True(response.isSuccessfull);
                Assert.Equal(other, _configManagement.GetProperty("defaultPDFDirPath").GetValue(config));
            }
            finally
            {
                // Runs even when an assertion fails, so later tests still see the fixture's folder
                // as the service default.
                _api.Set("Default_PDF_Directory", _api.PdfFolder);
            }
        }

        [Fact]
        public void SetDefaultPdfDirectoryWarnsOfAnEmptyMissingOrDeniedFolderAndKeepsTheSetting()
        {
            object config = Activator.CreateInstance(_configManagement, true);
            using (var form = new Form())
            {
                var label = new Label();
                var textBox = new TextBox();
                // Three rejections in turn: a blank string, a path that does not exist, and /sys,
                // which exists but cannot be written to by a normal user on Linux.
                Invoke(config, "SetDefaultPdfDirectory", " ", form, label, textBox);
                Assert.StartsWith("PDF directory can not be empty", label.Text);
                Invoke(config, "SetDefaultPdfDirectory", "/nonexistent/folder", form, label, textBox);
                Assert.StartsWith("PDF directory is unavailable", label.Text);
                Invoke(config, "SetDefaultPdfDirectory", "/sys", form, label, textBox);
                Assert.StartsWith("PDF directory does not have permission to save a file", label.Text);
            }
            // None of the rejected paths reached the service, so the setting is unchanged.
            Assert.Equal(_api.PdfFolder, _configManagement.GetProperty("defaultPDFDirPath").GetValue(config));
        }

        [Fact]
        public void DefaultsWithoutThePdfDirectoryMeanNotConfigured()
        {
            object config = Activator.CreateInstance(_configManagement, true);
            FieldInfo port = _configManagement.GetField("port", BindingFlags.NonPublic | BindingFlags.Instance);
            int listenerPort = Hosts.FreePort();
            using (var listener = new System.Net.HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{listenerPort}/");
                listener.Start();
                // Only the first request is answered, which is enough for one read of the
                // property.
                listener.GetContextAsync().ContinueWith(t =>
                {
                    byte[] body = Encoding.UTF8.GetBytes("{\"isSuccessfull\":true,\"responseData\":[{\"Key\":\"DefaultPrinter\",\"Value\":\"APS_Test_Printer\"}]}");
                    t.Result.Response.OutputStream.Write(body, 0, body.Length);
                    t.Result.Response.Close();
                });
                port.SetValue(config, listenerPort.ToString());
                Assert.Equal("", _configManagement.GetProperty("defaultPDFDirPath").GetValue(config));
            }
        }

        [Fact]
        public void ValidateFolderExpandsVariablesAndNeedsAnExistingFolder()
        {
            object config = Activator.CreateInstance(_configManagement, true);
            // The variable is set in this process, so the expansion under test sees it.
            Environment.SetEnvironmentVariable("APS_PDF", _api.PdfFolder);
            Assert.True((bool)Invoke(config, "ValidateFolder", "%APS_PDF%"));
            Assert.False((bool)Invoke(config, "ValidateFolder", "%APS_PDF%/missing"));
            // An empty path is rejected, just like a folder that does not exist.
            Assert.False((bool)Invoke(config, "ValidateFolder", ""));
        }

        [Fact]
        public void LauncherStartsTheMonitorOnceTheServiceHasUpdated()
        {
            string status = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Atlas Development", "ATLASPrintService", "APSSTATUS");
            Directory.CreateDirectory(Path.GetDirectoryName(status));
            // The launcher starts the monitor only once this status file says the service has
            // updated.
            File.WriteAllText(status, "Updated");
            try
            {
                // The launcher is given the service's folder encoded as base64 UTF-8 text.
                var launcher = Hosts.Mono(_api.Dir, "mono", "LaunchAPSClientMonitor.exe " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_api.Dir)));
                Assert.True(launcher.WaitForExit(120000), "the launcher did not end");
                Assert.True(Hosts.WaitFor(() =>
                {
                    // pkill exits with 0 only when it matched a process, so one call both proves
                    // the monitor is running and stops it.
                    var kill = Process.Start("pkill", "-f \"^/usr/bin/mono-sgen APSClientMonitor.exe\"");
                    kill.WaitForExit();
                    return kill.ExitCode == 0;
                }, 10), "the monitor did not start");
            }
            finally
            {
                File.Delete(status);
            }
        }
    }
}
