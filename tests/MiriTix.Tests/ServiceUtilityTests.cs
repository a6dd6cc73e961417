using System;
using System.Diagnostics;
using System.IO;
using MiriTix.Controls;
using Xunit;

namespace MiriTix.Tests
{
    // Services live in the Service Control Manager stand-in: one file per service in SCM_STUB_DIR.
    public class ServiceUtilityTests : IDisposable
    {
        private readonly string scm = Path.Combine(Path.GetTempPath(), "scm-" + Guid.NewGuid().ToString("N"));

        public ServiceUtilityTests()
        {
            Directory.CreateDirectory(scm);
            Environment.SetEnvironmentVariable("SCM_STUB_DIR", scm);
            // MiriTix logs to a fixed Windows folder, which here lands under the working folder.
            Directory.SetCurrentDirectory(scm);
        }

        public void Dispose()
        {
            try { Directory.Delete(scm, true); } catch (IOException) { } // the log folder's name has backslashes
        }

        private void Register(string name, string status) => File.WriteAllText(Path.Combine(scm, name), status);
        private string StatusOf(string name) => File.ReadAllText(Path.Combine(scm, name)).Trim();

        private Process Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MiriTix.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = scm
            };
            psi.EnvironmentVariables["SCM_STUB_DIR"] = scm;
            var p = Process.Start(psi);
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p;
        }

        [Fact]
        public void Restart_and_stop_from_the_command_line_change_each_named_service()
        {
            Register("A", "Running");
            Register("B", "Stopped");

            Assert.Equal(0, Run("restart", "A", "B").ExitCode);
            Assert.Equal("Running", StatusOf("A"));
            Assert.Equal("Running", StatusOf("B"));

            Assert.Equal(0, Run("STOP", "A").ExitCode);
            Assert.Equal("Stopped", StatusOf("A"));
            Assert.Equal("Running", StatusOf("B"));
        }

        [Fact]
        public void An_unknown_service_name_is_skipped_and_later_names_are_still_handled()
        {
            Register("B", "Stopped");
            Assert.Equal(0, Run("start", "Nope", "B").ExitCode);
            Assert.Equal("Running", StatusOf("B"));
            // Start and stop read the status before their try block, so Program catches it; restart catches it itself.
            Assert.Throws<InvalidOperationException>(() => ServiceUtility.StopService("Nope", 2000));
            ServiceUtility.RestartService("Nope", 2000);
        }

        [Fact]
        public void Only_a_stopped_service_is_started_and_only_a_running_one_stopped()
        {
            Register("P", "Paused");
            Assert.Equal("Paused", ServiceUtility.StartService("P", 2000));
            Assert.Equal("Paused", ServiceUtility.StopService("P", 2000));
            Assert.Equal("Paused", StatusOf("P"));

            Register("R", "Running");
            Assert.Equal("Running", ServiceUtility.StartService("R", 2000));
            Assert.Equal("Stopped", ServiceUtility.StopService("R", 2000));
            Assert.Equal("Running", ServiceUtility.StartService("R", 2000));
        }

        [Fact]
        public void Restart_starts_a_service_that_is_not_running()
        {
            Register("S", "Stopped");
            ServiceUtility.RestartService("S", 2000);
            Assert.Equal("Running", StatusOf("S"));
        }

        [Fact]
        public void An_unknown_action_leaves_every_service_as_it_was()
        {
            Register("A", "Running");
            Assert.Equal(0, Run("pause", "A").ExitCode);
            Assert.Equal("Running", StatusOf("A"));
        }
    }
}
