/*
 * Builds a separate copy of the sample host site and CRM data file for each test. It starts an
 * in-process CRM organization service on a free loopback port and points the site's scheduled task
 * at it. Tests read and edit site files by site-relative paths, run host commands through Run, and
 * query CRM through Records and Contact. Dispose stops the service and then deletes the folder.
 * The assembly attribute turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Description;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrmIntegration.Tests
{
    /// <summary>A temporary copy of the sample site and CRM data, with the CRM stand-in on a free loopback port.</summary>
    public sealed class TestSite : IDisposable
    {
        public static readonly Guid Ann = new Guid("c1000000-0000-0000-0000-000000000001");
        /// <summary>
        /// Goes five levels up from the test binaries to reach example/Host in the source tree;
        /// files are only copied from here.
        /// </summary>
        private static readonly string Sample = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../example/Host"));
        private CrmServer.OrganizationService service;

        public TestSite()
        {
            foreach (string file in Directory.GetFiles(Sample + "/site", "*", SearchOption.AllDirectories))
            {
                // Keeps the relative layout, so a file under Sample/site lands at the same place
                // under Folder/site.
                Directory.CreateDirectory(Path.GetDirectoryName(Folder + file.Substring(Sample.Length)));
                File.Copy(file, Folder + file.Substring(Sample.Length));
            }
            File.Copy(Sample + "/crm.xml", Folder + "/crm.xml");
            // Port 0 lets the OS choose a free port, and the listener stops right away so the
            // service can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/XRMServices/2011/Organization.svc");
            probe.Stop();
            // The sample task settings name a fixed local port; putting Url in its place sends the
            // task to this site's service.
            Edit("/Files/System/ScheduledTasks.xml", "http://127.0.0.1:5555/XRMServices/2011/Organization.svc", Url.ToString());
            StartCrm();
        }

        /// <summary>
        /// Set by its initializer before the constructor body runs, so the copy loop can already
        /// use it.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "crm-test-" + Guid.NewGuid().ToString("N"));

        public Uri Url { get; }

        public ClientCredentials Credentials { get; } = new ClientCredentials();

        public string Read(string sitePath) => File.ReadAllText(Folder + "/site" + sitePath);

        public void Edit(string sitePath, string text, string replacement) =>
            File.WriteAllText(Folder + "/site" + sitePath, Read(sitePath).Replace(text, replacement));

        /// <summary>Does one command as the host does it, and gives what it printed.</summary>
        public string Run(params string[] args)
        {
            var output = new StringWriter();
            // A nonzero exit code fails the test here, so callers only check the printed text.
            Assert.Equal(0, Host.Program.Run(Folder + "/site", args, output));
            return output.ToString();
        }

        public Entity[] Records(string entityName) =>
            CrmConnector.RetrieveMultiple(new QueryExpression(entityName) { ColumnSet = new ColumnSet(true) }, Url, Credentials).Entities.ToArray();

        public Entity Contact(Guid id) => CrmConnector.Retrieve("contact", id, new ColumnSet(true), Url, Credentials);

        /// <summary>Starts the CRM stand-in anew, as a later process would, from its data file.</summary>
        public void StartCrm()
        {
            // The old service is disposed first, so two services never serve the same URL at once.
            service?.Dispose();
            service = new CrmServer.OrganizationService(Url.ToString(), Folder + "/crm.xml");
        }

        public void Dispose()
        {
            service.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
