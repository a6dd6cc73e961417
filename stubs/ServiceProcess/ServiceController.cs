// Stand-in for System.ServiceProcess.ServiceController (the Windows Service Control Manager), compiled from
// source in place of the framework type, because Mono's throws NotImplementedException. A service is one file
// named after it in the folder that the environment variable SCM_STUB_DIR names; the file holds its status.
// Only the members that 001_MiriTix and 003_DordaZo call.
using System;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        private readonly string ServiceName;
        private ServiceControllerStatus? status;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        /// <summary>Read once, then cached until Refresh, Start, Stop or WaitForStatus, as the framework does.</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null) status = ReadStatus();
                return status.Value;
            }
        }

        public void Refresh() => status = null;

        public void Start()
        {
            if (ReadStatus() != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException($"Cannot start service {ServiceName}: an instance of the service is already running.");
            WriteStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            if (ReadStatus() == ServiceControllerStatus.Stopped)
                throw new InvalidOperationException($"Cannot stop service {ServiceName}: the service has not been started.");
            WriteStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while ((status = ReadStatus()) != desiredStatus)
            {
                if (DateTime.UtcNow >= end) throw new System.TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }

        private string EntryPath()
        {
            var dir = Environment.GetEnvironmentVariable("SCM_STUB_DIR");
            var path = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, ServiceName);
            if (path == null || !File.Exists(path))
                throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
            return path;
        }

        private ServiceControllerStatus ReadStatus() =>
            (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(EntryPath()).Trim(), true);

        private void WriteStatus(ServiceControllerStatus value)
        {
            File.WriteAllText(EntryPath(), value.ToString());
            status = value;
        }
    }
}
