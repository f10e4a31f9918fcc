/*
 * Finds the folder that holds stubs, loads a settings file from it with a fresh output folder and
 * DLC set to stubs/dlc, and runs the Python TDS server on a free loopback port. Parallel test runs
 * are turned off for the assembly, because Settings.Current and DLC are shared by the whole
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Brironix.ERPAnalyser.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brironix.ERPAnalyser.Tests
{
    public static class StandIns
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the build output folder until a directory contains stubs. If none
            // does, GetDirectoryName at last returns null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(directory, "stubs")))
                directory = Path.GetDirectoryName(directory);
            return directory;
        }

        /// <summary>
        /// Loads a stand-in's settings file as the start does, with the output in a new folder.
        /// </summary>
        public static Settings LoadSettings(string folder)
        {
            var settings = Settings.Load(Path.Combine(Root, "stubs", folder, "settings.json"));
            // A new GUID folder under the temp path is chosen on each load; it is not created
            // here.
            settings.BackupDataDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Set for both settings folders, so the SQL Server settings can also read the Progress
            // sample.
            settings.CurrentEnvironment.OpenEdgeDBPath = Path.Combine(Root, "stubs", "progress", "erp.db");
            Environment.SetEnvironmentVariable("DLC", Path.Combine(Root, "stubs", "dlc"));
            return settings;
        }
    }

    /// <summary>
    /// Runs the SQL Server stand-in on a free port with stubs/sqlserver/erp.json, or the data file given.
    /// </summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        private readonly Process _server;
        public int Port { get; }

        public SqlServerStandIn() : this(Path.Combine(StandIns.Root, "stubs", "sqlserver", "erp.json"))
        {
        }

        internal SqlServerStandIn(string dataFile)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system choose a free port, and the listener is stopped so the server
            // can bind to that port.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var folder = Path.Combine(StandIns.Root, "stubs", "sqlserver");
            _server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(folder, "tds_server.py")}\" \"{dataFile}\" --port {Port}") { UseShellExecute = false });
            // Polls until the server accepts a connection. The first 100 failures are caught, each
            // followed by a 100 ms pause (about 10 seconds in all), and the next SocketException
            // leaves the constructor.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public Settings LoadSettings()
        {
            var settings = StandIns.LoadSettings("sqlserver");
            // The connection string in the settings file holds 14330 as its port, and that text is
            // replaced with the chosen port.
            settings.CurrentEnvironment.SQLDefaultConnectionString = settings.CurrentEnvironment.SQLDefaultConnectionString.Replace("14330", Port.ToString());
            return settings;
        }

        public void Dispose()
        {
            _server.Kill();
        }
    }
}
