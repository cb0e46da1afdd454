/*
 * Runs Example.exe as two separate mono processes with redirected streams and compares their full
 * console transcripts. A client sends two lines to a server under a fresh channel name, and both
 * outputs must match exactly. A client that then connects to the stopped server must exit with 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DALMEVEX.Tests
{
    /// <summary>
    /// 示例程序：server和client两个mono进程
    /// </summary>
    public class ExampleTests
    {
        static Process Start(string args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe");
            // The exe path is quoted so that spaces in the base directory survive argument
            // splitting.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            return Process.Start(info);
        }

        [Fact]
        public void ClientLinesComeBackFromServer()
        {
            // A new GUID in "N" format, 32 hex digits without hyphens, keeps channel names from
            // colliding between runs.
            string name = "e" + Guid.NewGuid().ToString("N");
            using (Process server = Start("server " + name))
            {
                // Blocks until the server has printed its listening line, so the channel exists
                // before the client starts.
                Assert.StartsWith("listening on " + name, server.StandardOutput.ReadLine());
                using (Process client = Start("client " + name))
                {
                    client.StandardInput.Write("hello\nworld\n");
                    // Closing stdin makes the client's ReadLine return null, so it stops sending
                    // and exits.
                    client.StandardInput.Close();
                    Assert.True(client.WaitForExit(IPCTests.Timeout));
                    Assert.Equal("connected to " + name + "\nreceived: hello\nreceived: world\n",
                        client.StandardOutput.ReadToEnd().Replace("\r", ""));
                    Assert.Equal(0, client.ExitCode);
                }
                // One empty line satisfies the server's ReadLine, so it closes its channels and
                // exits.
                server.StandardInput.WriteLine();
                Assert.True(server.WaitForExit(IPCTests.Timeout));
                Assert.Equal("connected: " + name + "\nreceived: hello\nreceived: world\ndisconnected: " + name + "\n",
                    server.StandardOutput.ReadToEnd().Replace("\r", ""));
                Assert.Equal(0, server.ExitCode);
            }
            // The server has exited, so connecting to the same name must fail.
            using (Process client = Start("client " + name))
            {
                client.StandardInput.Close();
                Assert.True(client.WaitForExit(IPCTests.Timeout));
                Assert.Equal(1, client.ExitCode);
                Assert.Contains("could not connect", client.StandardError.ReadToEnd());
            }
        }
    }
}
