/*
 * Tests the RDP launch and the online check on the local machine. UseStubClients prepends the
 * repository's stubs/bin folder to PATH so the launch runs the mstsc.exe found there.
 * LaunchAndReadRdp reads back the .rdp file that LaunchRdp passes as the argument, and Check
 * invokes the private static ServerForm.CheckOnlineAsync through reflection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ShortcutToolkit.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;

namespace ShortcutToolkit.Tests
{
    public class ConnectTests
    {
        /// <summary>Puts the repository's stubs/bin (the stand-in clients) first on PATH.</summary>
        private static void UseStubClients()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "bin", "mstsc.exe"))) dir = dir.Parent;
            string bin = Path.Combine(dir.FullName, "stubs", "bin");
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // The prefix check stops repeated calls from stacking the same folder onto PATH.
            if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        }

        private static string[] LaunchAndReadRdp(ServerEntry s, string mode)
        {
            using (var p = RemoteService.LaunchRdp(s, mode))
            {
                try
                {
                    // The argument is the quoted path of the .rdp file, which must lie in the temp
                    // folder.
                    string rdp = p.StartInfo.Arguments.Trim('"');
                    Assert.StartsWith(Path.GetTempPath(), rdp);
                    // The file is read as UTF-16, the encoding the assertions expect.
                    string text = File.ReadAllText(rdp, Encoding.Unicode);
                    File.Delete(rdp);
                    return text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                }
                finally { p.Kill(); }
            }
        }

        [Fact]
        public void LaunchRdp_WritesRdpFileForTheExtraOptions()
        {
            UseStubClients();
            var all = new ServerEntry { Host = "localhost", Port = 3390, Username = "admin", Password = "s3cret!" };
            all.Extra["mapDrives"] = true;
            // A string "true" must enable reconnection just as a boolean does.
            all.Extra["retry"] = "true";
            all.Extra["forceLogin"] = true;
            string[] lines = LaunchAndReadRdp(all, "全屏");
            Assert.Contains("full address:s:localhost:3390", lines);
            Assert.Contains("username:s:admin", lines);
            Assert.Contains("screen mode id:i:2", lines);
            Assert.Contains("redirectdrives:i:1", lines);
            Assert.Contains("drivestoredirect:s:*", lines);
            Assert.Contains("autoreconnection enabled:i:1", lines);
            Assert.Contains("administrative session:i:1", lines);
            // The password must never appear in the .rdp file.
            Assert.DoesNotContain(lines, l => l.Contains("s3cret!"));

            var none = new ServerEntry { Host = "localhost", Username = "admin" };
            none.Extra["mapDrives"] = false;
            lines = LaunchAndReadRdp(none, "窗口");
            // With no port set, the address gets 3389.
            Assert.Contains("full address:s:localhost:3389", lines);
            Assert.Contains("screen mode id:i:1", lines);
            Assert.Contains("redirectdrives:i:0", lines);
            // With drive mapping off, the drivestoredirect line is left out entirely rather than
            // written empty.
            Assert.DoesNotContain(lines, l => l.StartsWith("drivestoredirect"));
            Assert.Contains("autoreconnection enabled:i:0", lines);
            Assert.Contains("administrative session:i:0", lines);
        }

        private static (string Status, int Latency, int Ping) Check(int port, bool usePing)
        {
            var m = typeof(ServerForm).GetMethod("CheckOnlineAsync", BindingFlags.NonPublic | BindingFlags.Static);
            // The private method returns a Task of (status, latency, ping), and .Result blocks
            // until it completes.
            return ((Task<(string, int, int)>)m.Invoke(null, new object[] { "localhost", port, usePing })).Result;
        }

        [Fact]
        public void CheckOnline_ListeningPortIsOnline_ClosedPortIsMarkedFailed()
        {
            var open = new TcpListener(IPAddress.Loopback, 0);
            open.Start();
            var closed = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 lets the system pick a free port; stopping the second listener
            // leaves a port with nothing listening on it.
            closed.Start();
            int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            try
            {
                int openPort = ((IPEndPoint)open.LocalEndpoint).Port;
                // Both modes must report the open port online and the closed port failed.
                foreach (bool usePing in new[] { true, false })
                {
                    var on = Check(openPort, usePing);
                    Assert.Equal("● 在线", on.Status);
                    Assert.InRange(on.Latency, 0, 3000);

                    var off = Check(closedPort, usePing);
                    Assert.StartsWith("×", off.Status);
                    Assert.Equal(-1, off.Latency);
                    // The ping value is checked only when ping is switched off; then it must be
                    // -1.
                    if (!usePing) Assert.Equal(-1, off.Ping);
                }
            }
            finally { open.Stop(); }
        }
    }
}
