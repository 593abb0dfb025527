/*
 * Stops a named Windows service, deletes three plugin DLLs from its install folder, removes root
 * certificates whose issuer matches a fixed name from both the machine and current-user root
 * stores, then starts the service again. Stop and delete failures are only written to the console
 * and do not halt the run. The restart sits in a finally block, so it runs even when certificate
 * removal throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Windows.Forms;

namespace DFSCertUninstall
{
    class Program
    {
        /// <summary>
        /// StopService's result is ignored, so the deletions and certificate removal are attempted
        /// even if the service did not stop.
        /// </summary>
        static void Main(string[] args)
        {
            //stop DFS
            StopService("Dell Foundation Services", 60000);

            //delete lanvaDex plugin dlls
            try
            {
                // Each delete has its own try, so one failing file does not skip the others;
                // File.Delete does not throw when the file is already absent.
                File.Delete(@"c:\program files\dell\dell foundation services\Dell.Foundation.Agent.Plugins.lanvaDex.dll");
            }
            catch
            {
                Console.Write("Unable to delete the plugin.");
            }
            try
            {
                File.Delete(@"c:\program files\dell\dell foundation services\Dell.Foundation.lanvaDex.Common.dll");
            }
            catch
            {
                Console.Write("Unable to delete the plugin.");
            }
            try
            {
                File.Delete(@"c:\program files\dell\dell foundation services\Dell.Foundation.lanvaDex.Configuration.dll");
            }
            catch
            {
                Console.Write("Unable to delete the plugin.");
            }

            //remove cert
            try
            {
                RemoveCertificate();
            }
            finally
            {
                //start DFS
                RestartService("Dell Foundation Services", 60000);
            }
        }

        /// <summary>
        /// Returns true only for Running; any exception from the status lookup, such as a service
        /// that is not installed, gives false instead of propagating.
        /// </summary>
        private static bool WindowsServiceIsRunning()
        {
            ServiceControllerStatus windowsServiceStatus;
            try
            {
                windowsServiceStatus = GetServiceStatus("Dell Foundation Services");
            }
            catch (Exception ex)
            {
                Console.Write("The Windows Service does not seem to exist.", ex);
                return false;
            }
            Console.Write("Windows Service status is '{0}'.", windowsServiceStatus);
            if (windowsServiceStatus == ServiceControllerStatus.Running)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the stop request and waits up to the timeout, for example 60000 gives 60 seconds;
        /// a timeout, an already stopped service or a missing one all land in the catch and return
        /// false, after the finally has disposed the controller.
        /// </summary>
        public static bool StopService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                return true;
            }
            catch
            {
                Console.Write("Unable to stop Windows Service.");
            }
            finally
            {
                service.Dispose();
            }
            return false;
        }

        /// <summary>
        /// The search passes false for valid-only, so expired or untrusted certificates with a
        /// matching issuer are also removed; this method itself always returns true, and any
        /// failure leaves it as an exception.
        /// </summary>
        public static bool RemoveCertificate()
        {
            // Opening the machine root store for writing needs administrator rights, and a failure
            // here is not caught; Main still starts the service again.
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);
            X509Certificate2Collection col = store.Certificates.Find(X509FindType.FindByIssuerName, "lanvaDexRoot", false);
            if (col.Count < 1)
            {
                MessageBox.Show("Issue Not Found", "Fabrikam");
            }
            // A message box is shown once for each certificate removed from the machine store.
            foreach (X509Certificate2 c in col)
            {
                Console.Out.WriteLine("removing certificate {0}", c.SubjectName.Name);
                store.Remove(c);
                MessageBox.Show("Issue Fixed", "Fabrikam");
            }
            store.Close();

            // The current-user store is searched the same way but shows no message boxes, whether
            // or not anything is found.
            store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);
            col = store.Certificates.Find(X509FindType.FindByIssuerName, "lanvaDexRoot", false);
            foreach (X509Certificate2 c in col)
            {
                Console.Out.WriteLine("removing certificate {0}", c.SubjectName.Name);
                store.Remove(c);
            }
            store.Close();


            return true;
        }

        /// <summary>
        /// Failures are only printed, and the method returns nothing, so callers cannot tell
        /// whether the service reached Running within the timeout.
        /// </summary>
        public static void RestartService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ex)
            {
                Console.Write("Error launching Windows Service Admin. {0}", ex);
            }
            finally
            {
                service.Dispose();
            }
        }

        /// <summary>
        /// The controller is disposed by the using block after Status is read once; reading Status
        /// for a service that does not exist throws, which WindowsServiceIsRunning catches.
        /// </summary>
        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            using (ServiceController service = new ServiceController())
            {
                service.MachineName = "."; // this computer
                service.ServiceName = serviceName;

                return service.Status;
            }
        }
    }
}
