/*
 * Launches the two outside processes that the integration tests talk to, a SQL Server process and
 * the Ralvira API process, and kills them again on Reset or Dispose. Each is a dotnet assembly
 * found under stubs in the solution folder. Reset stops any running pair, clears pooled SQL
 * connections and deletes the API state file. It then starts the SQL process with --seed on a new
 * temporary data folder, and the API process on the fixed state file. Start returns only once its
 * port accepts a TCP connection, so callers can connect right away. The constants are the
 * connection details shared by both processes and the tests, and Company builds a CompanyMeta that
 * points at them.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using DataIntegratorShared;

namespace DataIntegrator.Tests
{
    /// <summary>
    /// Starts the stand-ins from stubs/ on their own ports, as the README's commands do.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// Fixed ports: Start refuses to run when something already listens on one, and test code
        /// builds addresses from them.
        /// </summary>
        public const int SqlPort = 14330, ApiPort = 5181;
        public const string SqlPassword = "StandIn#1", ApiKey = "demo-key", ApiPassword = "demo-secret";
        /// <summary>
        /// Computed once, when the type initializes, by walking up to the solution folder.
        /// </summary>
        public static readonly string Root = FindRoot();
        private Process _sql, _api;
        /// <summary>
        /// The API process writes its state here, and tests read the file to see what the API
        /// stored.
        /// </summary>
        public static readonly string ApiState = Path.Combine(Path.GetTempPath(), "ralvira-api-tests.json");

        /// <summary>
        /// Constructing the fixture already starts both processes.
        /// </summary>
        public StandIns() => Reset();

        /// <summary>
        /// Restarts both stand-ins: the SQL Server one on a freshly seeded catalog, the API one on
        /// an empty state.
        /// </summary>
        public void Reset()
        {
            Stop(_sql);
            Stop(_api);
            // Pooled connections to the killed server would be dead, so clearing the pools makes
            // the next SqlConnection open a new one.
            SqlConnection.ClearAllPools();
            // Deleting the state file before the API starts makes it begin with no stored records.
            File.Delete(ApiState);
            // A new GUID-named folder each time means the seeded catalog never sees data from an
            // earlier run.
            var data = Path.Combine(Path.GetTempPath(), "sqlserver-standin-" + Guid.NewGuid().ToString("N"));
            _sql = Start("sqlserver", $"--seed --data {data} --port {SqlPort} --password {SqlPassword}", SqlPort);
            _api = Start("ralvira-api", $"--urls http://127.0.0.1:{ApiPort} --state {ApiState}", ApiPort);
        }

        /// <summary>
        /// The catalog, source and credentials match what Reset starts the two processes with.
        /// </summary>
        public static CompanyMeta Company() => new CompanyMeta
        {
            DB = new DbMeta { Catalog = "TWO", Source = $"127.0.0.1,{SqlPort}", UnPw = new Creds { Username = "sa", Password = SqlPassword } },
            ApiCreds = new Creds { Username = ApiKey, Password = ApiPassword },
        };

        public static void Exec(string sql)
        {
            var company = Company();
            // Each call opens its own connection on the TWO catalog and closes it when the
            // statement is done.
            using (var conn = new SqlConnection($"Data Source={company.DB.Source};Initial Catalog=TWO;User ID=sa;Password={SqlPassword}"))
            {
                conn.Open();
                new SqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        private static Process Start(string stub, string args, int port)
        {
            // Takes the most recently written matching dll when several builds exist under bin;
            // First throws if there are none.
            var dll = Directory.GetFiles(Path.Combine(Root, "stubs", stub, "bin"), "*StandIn.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            // A port already in use would make the readiness loop below succeed against the wrong
            // process, so Start fails first.
            if (Listening(port)) throw new InvalidOperationException($"Port {port} is taken: stop what listens there.");
            var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Redirected output is read and discarded, so the child cannot stall on a full output
            // pipe.
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            // Polls up to 100 times with 100 ms sleeps, about ten seconds, before giving up with
            // TimeoutException.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                if (Listening(port)) return process;
            }
            throw new TimeoutException($"The {stub} stand-in did not start.");
        }

        private static bool Listening(int port)
        {
            // A successful connect counts as listening, and the client is disposed at once.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        private static void Stop(Process process)
        {
            // A process that was never started (null) or has already exited is skipped.
            if (process == null || process.HasExited) return;
            process.Kill();
            // Waits for the exit before returning, so the next Start does not find the old process
            // still on its port.
            process.WaitForExit();
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "DataIntegrator.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            Stop(_sql);
            Stop(_api);
        }
    }
}
