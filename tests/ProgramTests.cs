/*
 * Tests drive the program's plugin deletion, removal of lanvaDexRoot-issued certificates from Root
 * stores, and service stop and restart, with services backed by status files under the current
 * folder. The constructor and Dispose bracket each test with a private working folder. Issued both
 * seeds and counts Root stores, so tests call it with no files to check results. CloseBoxes lets
 * calls that show message boxes finish without a user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Windows.Forms;
using Xunit;

namespace DFSCertUninstall.Tests
{
    /// <summary>
    /// The tests share the certificate stores and the current folder, so they stay in one class,
    /// which xunit runs one test at a time, each in a fresh temporary folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        const string Service = "Dell Foundation Services";
        readonly string oldDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// Only a random name here; the folder itself is created in the constructor.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "services"));
            // The service status files are read from the relative path "services/<name>", so
            // changing the current folder points every service lookup at this test's folder.
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            // The old folder is restored before the delete so the process is not left inside a
            // removed folder.
            Environment.CurrentDirectory = oldDirectory;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Adds the named test certificates to a Root store; returns how many issued by lanvaDexRoot
        /// it then holds.
        /// </summary>
        static int Issued(StoreLocation location, params string[] files)
        {
            X509Store store = new X509Store(StoreName.Root, location);
            store.Open(OpenFlags.ReadWrite);
            foreach (string file in files)
            {
                store.Add(new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)));
            }
            // validOnly is false, so certificates count whether or not they chain to a trusted
            // root.
            int count = store.Certificates.Find(X509FindType.FindByIssuerName, "lanvaDexRoot", false).Count;
            store.Close();
            return count;
        }

        /// <summary>
        /// Runs the call on this thread, closing each message box it shows; returns their captions.
        /// </summary>
        static List<string> CloseBoxes(Action call)
        {
            List<string> captions = new List<string>();
            // This is the Windows Forms timer, whose Tick runs on this thread only while a message
            // loop runs, such as a modal box's, so call() must pump messages for boxes to be
            // closed.
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    // Copied to a list first because Close changes OpenForms during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        captions.Add(form.Text);
                        form.Close();
                    }
                };
                timer.Start();
                call();
            }
            return captions;
        }

        [Fact]
        public void MainDeletesPluginsRemovesCertificatesAndRestartsService()
        {
            string prefix = @"c:\program files\dell\dell foundation services\Dell.Foundation.";
            string[] plugins = { prefix + "Agent.Plugins.lanvaDex.dll", prefix + "lanvaDex.Common.dll", prefix + "lanvaDex.Configuration.dll" };
            foreach (string plugin in plugins)
            {
                File.WriteAllText(plugin, "");
            }
            File.WriteAllText("services/" + Service, "Running");
            Issued(StoreLocation.LocalMachine, "root.cer");
            Issued(StoreLocation.CurrentUser, "leaf.cer");
            // Main is non-public, so it is called by reflection, which wraps anything it throws in
            // TargetInvocationException.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Mono's machine Root store, made immutable, makes the removal throw.
            string trust = "/usr/share/.mono/certs/Trust";
            Process.Start("chattr", "+i " + trust).WaitForExit();
            try
            {
                Assert.Throws<TargetInvocationException>(() => main.Invoke(null, new object[] { new string[0] }));
            }
            finally
            {
                // In finally so the store is writable again even when the assertion fails.
                Process.Start("chattr", "-i " + trust).WaitForExit();
            }
            // A run that fails part way must still leave the service Running.
            Assert.Equal(ServiceControllerStatus.Running, Program.GetServiceStatus(Service));
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Output is captured to check that no stop or launch error was printed.
            Console.SetOut(output);
            CloseBoxes(() => main.Invoke(null, new object[] { new string[0] }));
            Console.SetOut(console);

            // File.Exists is the predicate, so this fails if any plugin file is left.
            Assert.DoesNotContain(plugins, File.Exists);
            Assert.Equal(0, Issued(StoreLocation.LocalMachine) + Issued(StoreLocation.CurrentUser));
            Assert.Equal(ServiceControllerStatus.Running, Program.GetServiceStatus(Service));
            Assert.DoesNotContain("Unable to stop", output.ToString());
            Assert.DoesNotContain("Error launching", output.ToString());
        }

        [Fact]
        public void RemoveCertificateShowsOneBoxForNoneAndOnePerMachineCertificateRemoved()
        {
            // Empty stores still give exactly one box and a true result.
            Assert.Single(CloseBoxes(() => Assert.True(Program.RemoveCertificate())));

            Issued(StoreLocation.LocalMachine, "root.cer", "leaf.cer");
            Issued(StoreLocation.CurrentUser, "leaf.cer");
            // Root and leaf in the machine store give two boxes with the same caption; the
            // user-store leaf adds none.
            Assert.Equal(new[] { "Fabrikam", "Fabrikam" }, CloseBoxes(() => Assert.True(Program.RemoveCertificate())));
            Assert.Equal(0, Issued(StoreLocation.LocalMachine) + Issued(StoreLocation.CurrentUser));
        }

        [Fact]
        public void ServiceCallsStopAndStartOnlyFromTheOtherState()
        {
            File.WriteAllText("services/" + Service, "Running");
            // The first stop succeeds from Running; the second finds Stopped, where the controller
            // throws, and reports false.
            Assert.True(Program.StopService(Service, 1000));
            Assert.Equal(ServiceControllerStatus.Stopped, Program.GetServiceStatus(Service));
            Assert.False(Program.StopService(Service, 1000));

            Program.RestartService(Service, 1000);
            Assert.Equal(ServiceControllerStatus.Running, Program.GetServiceStatus(Service));
            // Restarting an already running service leaves it Running.
            Program.RestartService(Service, 1000);
            Assert.Equal(ServiceControllerStatus.Running, Program.GetServiceStatus(Service));

            // An unknown name has no status file, so the status read throws.
            Assert.Throws<InvalidOperationException>(() => Program.GetServiceStatus("No Such Service"));
        }
    }
}
