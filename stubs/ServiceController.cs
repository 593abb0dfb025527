// A stand-in for the Windows service control manager, which Mono lacks, with only what Program.cs
// uses. A service is a file in the folder "services" under the current folder, named after the
// service and holding its status word, Running or Stopped.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        public ServiceController()
        {
        }

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string MachineName { get; set; }

        public string ServiceName { get; set; }

        private string StatusFile
        {
            get { return Path.Combine("services", ServiceName); }
        }

        /// <summary>
        /// Throws InvalidOperationException for a service that has no file, as for an unknown name.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(StatusFile))
                {
                    throw new InvalidOperationException("Service " + ServiceName + " was not found.");
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(StatusFile).Trim());
            }
        }

        public void Stop()
        {
            Change(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            Change(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running);
        }

        private void Change(ServiceControllerStatus from, ServiceControllerStatus to)
        {
            if (Status != from)
            {
                throw new InvalidOperationException("Service " + ServiceName + " is not " + from + ".");
            }
            File.WriteAllText(StatusFile, to.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                {
                    throw new TimeoutException("Service " + ServiceName + " did not become " + desiredStatus + ".");
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }
    }
}
