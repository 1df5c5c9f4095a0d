using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using OutlookAddIn2.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the signing server stand-in on a port of its own, with one account already registered,
    /// and points the add-in's settings at it.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Email = "mario.rossi@example.com";
        public const string Key = "CHIAVE-DI-PROVA";
        public const string Url = "http://localhost:8766/";

        private readonly Process server;
        private readonly List<string> output = new List<string>();
        private readonly string accounts = Path.GetTempFileName();

        public ServerFixture()
        {
            // The accounts file is the server's email-to-key JSON; a new temp file per run keeps
            // accounts from carrying over.
            File.WriteAllText(accounts, $"{{\"{Email}\":\"{Key}\"}}");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SigningServer.exe");
            // The URL is the listening prefix and must end with a slash, as HttpListener requires.
            server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Url} \"{accounts}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Lines arrive on another thread, hence the lock here and in Printed; Data is null at
            // end of stream.
            server.OutputDataReceived += (s, e) => { lock (output) output.Add(e.Data); };
            server.BeginOutputReadLine();
            // Waits for the listening line so no test sends a request before the server accepts
            // one.
            while (Printed("in ascolto") == null)
            {
                Assert.False(server.HasExited, "the signing server stand-in did not start");
                Thread.Sleep(50);
            }
            // ServerUrl is application-scoped and has no setter, so only the indexer can point it
            // here.
            Settings.Default["ServerUrl"] = Url;
        }

        /// <summary>The last line the server printed that holds the given text.</summary>
        public string Printed(string text)
        {
            lock (output)
                return output.FindLast(line => line != null && line.Contains(text));
        }

        public void Dispose()
        {
            server.Kill();
            File.Delete(accounts);
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
