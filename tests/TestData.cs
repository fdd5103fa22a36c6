using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Gives each test its own persistent data folder (the stand-in reads GAMEFORAI_DATA_PATH).
    /// </summary>
    public static class TestData
    {
        public static string NewDataFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "gameforai-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable("GAMEFORAI_DATA_PATH", path);
            return path;
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs the action and returns what it wrote to the console (output and errors).</summary>
        public static string CaptureConsole(Action action)
        {
            var (output, error) = (Console.Out, Console.Error);
            var writer = new StringWriter();
            Console.SetOut(writer);
            Console.SetError(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(output);
                Console.SetError(error);
            }
            return writer.ToString();
        }
    }
}
