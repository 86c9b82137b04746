/*
 * Opens remote sessions for the selected entry and checks whether servers are reachable. A single
 * connect picks a launcher by protocol; the batch path starts numbered RDP windows in a loop
 * driven by a progress form whose Cancelled and SkipRequested events share its local state,
 * optionally pressing keys into each window and closing them all after a countdown. The
 * reachability path snapshots the entries on the UI thread, checks each host on the thread pool,
 * then writes status and latencies back into the shared dictionaries and refreshes the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    /// <summary>Connecting, batch RDP and the reachability checks of the server tool.</summary>
    public partial class ServerForm
    {
        private const int ConnectTimeoutMs = 3000;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extraInfo);

        private void ConnectSelected()
        {
            var s = Sel;
            if (s == null) return;
            // The clone carries the chosen line's address, so the launchers connect to SelectHost.
            var target = s.Clone();
            target.Host = SelectHost(s);
            try
            {
                // A null protocol counts as RDP, and any value other than rdp, ftp or sftp falls
                // through to the SSH launcher; a launch exception becomes a message box rather
                // than escaping the handler.
                if ((s.Proto ?? "rdp") == "rdp") RemoteService.LaunchRdp(target, "全屏");
                else if (s.Proto == "ftp") RemoteService.LaunchFtp(target);
                else if (s.Proto == "sftp") RemoteService.LaunchSftp(target);
                else RemoteService.LaunchSsh(target);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "连接失败"); }
        }

        /// <summary>
        /// Starts the RDP windows one after another, IntervalMs apart. Cancelling stops launching and
        /// ends every window this batch opened; it may be raised twice (button, then closing).
        /// </summary>
        private async void BatchRdpConnect()
        {
            var s = Sel;
            if (s == null || s.Proto != "rdp") return;
            string host = SelectHost(s);
            int count, interval;
            bool autoClose, autoSkip;
            using (var d = new BatchRdpDialog(s, host))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The dialog's values are copied out before the using block disposes it.
                count = d.Count; interval = d.IntervalMs; autoClose = d.AutoClose15s; autoSkip = d.AutoSkipSession;
            }
            var target = s.Clone();
            target.Host = host;
            var opened = new List<Process>();
            bool cancelled = false;
            string keyNote = "";
            // Kill is wrapped because a window can exit between the HasExited check and the kill;
            // errors are swallowed so the remaining windows are still ended.
            Action endAll = () =>
            {
                foreach (var p in opened)
                {
                    try { if (!p.HasExited) p.Kill(); } catch { }
                }
            };
            var progress = new BatchRdpProgressForm(s, host, count);
            progress.Cancelled += () => { cancelled = true; endAll(); };
            // Re-sends keys to every window opened so far: window i+1 gets i Down presses, so it
            // picks the session matching its launch order. Only the last failure is kept, and it
            // sticks in keyNote for later progress lines.
            progress.SkipRequested += () =>
            {
                string err = null;
                for (int i = 0; i < opened.Count; i++)
                {
                    var r = SendSessionKeys(opened[i], i + 1);
                    if (!r.Ok) err = r.Err;
                }
                if (err == null) return;
                keyNote = "补发回车失败：" + err;
                progress.UpdateProgress(opened.Count, count, keyNote);
            };
            progress.Show(this);

            // The cancelled flag is set by the Cancelled event between awaits, so the loop stops
            // before launching the next window.
            for (int i = 1; i <= count && !cancelled; i++)
            {
                Process p;
                try { p = RemoteService.LaunchRdp(target, "窗口"); }
                catch (Exception ex)
                {
                    progress.UpdateProgress(i - 1, count, "第 " + i + " 个窗口启动失败：" + ex.Message);
                    // A failed launch ends the method here, leaving the progress form and the
                    // windows already opened as they are.
                    return;
                }
                opened.Add(p);
                progress.UpdateProgress(i, count, "已启动 " + i + "/" + count + " 个窗口。" + keyNote);
                // The delay gives each window time to show its session screen before keys are
                // sent. With count 3 and 2000 ms, window 3 starts after about 4 s and gets Down
                // twice, then Enter.
                await Task.Delay(interval);
                if (autoSkip && !cancelled)
                {
                    var r = SendSessionKeys(p, i);
                    keyNote = r.Ok ? "" : "自动跳过失败：" + r.Err;
                    progress.UpdateProgress(i, count, "已启动 " + i + "/" + count + " 个窗口。" + keyNote);
                }
            }
            // Without auto-close, the windows stay open and the progress form is only marked
            // finished.
            if (!cancelled && !autoClose)
            {
                progress.MarkFinished();
                progress.UpdateProgress(count, count, "全部 " + count + " 个窗口已启动，关闭本窗口不会断开连接。" + keyNote);
                return;
            }
            // Counts down from 15 one second at a time; cancelling mid-countdown already killed
            // the windows through the event, so the loop just stops.
            for (int left = 15; left > 0 && !cancelled; left--)
            {
                progress.UpdateProgress(count, count, "全部 " + count + " 个窗口已启动，" + left + " 秒后自动关闭本次打开的所有窗口。" + keyNote);
                await Task.Delay(1000);
            }
            if (!cancelled)
            {
                endAll();
                progress.MarkFinished();
            }
            // Cancelling by closing the progress form may already have disposed it, hence the
            // check before Close.
            if (!progress.IsDisposed) progress.Close();
        }

        /// <summary>
        /// Brings the window forward and presses Down (n-1) times and Enter, which picks the nth
        /// session on the server's 「选择一个会话以重新连接」 screen. Windows only.
        /// </summary>
        private static (bool Ok, string Err) SendSessionKeys(Process p, int n)
        {
            try
            {
                if (p.HasExited) return (false, "窗口已关闭");
                // Refresh makes MainWindowHandle re-read, since the Process object caches what it
                // read earlier.
                p.Refresh();
                if (!SetForegroundWindow(p.MainWindowHandle)) return (false, "找不到远程桌面窗口");
                for (int i = 1; i < n; i++) PressKey(0x28); // VK_DOWN
                PressKey(0x0D); // VK_RETURN
                return (true, null);
            }
            catch (Exception ex) { return (false, "本系统无法模拟按键（" + ex.GetType().Name + "）"); }
        }

        private static void PressKey(byte vk)
        {
            // Each key is a press followed by a release, so the remote side sees a full keystroke.
            keybd_event(vk, 0, 0, UIntPtr.Zero);
            keybd_event(vk, 0, 2, UIntPtr.Zero); // KEYEVENTF_KEYUP
        }

        private void RefreshOnlineAsync()
        {
            // ToList snapshots the entries, so edits made while the checks run do not change what
            // is counted.
            RefreshOnlineAsync(_servers.ToList(), "连通检测完成。");
        }

        private void RefreshOnlineAsync(List<ServerEntry> list, string doneMessage)
        {
            RefreshOnlineAsync(list, doneMessage, false);
        }

        private async void RefreshOnlineAsync(List<ServerEntry> list, string doneMessage, bool notifyOffline)
        {
            if (list.Count == 0 || !_unlocked) return;
            bool usePing = SettingsService.Load().UsePingFirst;
            var targets = list.Select(s => new { s.Id, s.Remark, Host = SelectHost(s), Port = s.Port ?? DefaultPort(s.Proto) }).ToList();
            _statusLabel.Text = "正在检测 " + targets.Count + " 台服务器的连通…";
            // All hosts are checked at once; WhenAll keeps input order, so results[i] belongs to
            // targets[i].
            var results = await Task.WhenAll(targets.Select(t => Task.Run(() => CheckOnlineAsync(t.Host, t.Port, usePing))));
            // The await resumes on the UI thread; the form may have closed or been locked
            // meanwhile, so nothing is written then.
            if (IsDisposed || !_unlocked) return;
            var offline = new List<string>();
            for (int i = 0; i < targets.Count; i++)
            {
                var t = targets[i];
                var r = results[i];
                _status[t.Id] = r.Status;
                if (r.Latency >= 0) _latency[t.Id] = r.Latency; else _latency.Remove(t.Id);
                if (r.Ping >= 0) _pingLatency[t.Id] = r.Ping; else _pingLatency.Remove(t.Id);
                // Offline means the port was unreachable, even if ping answered. With 5 targets
                // and 2 failing connects the label reads 在线 3 台，离线 2 台.
                if (r.Latency < 0) offline.Add((Net35.IsWhite(t.Remark) ? "" : t.Remark + "  ") + t.Host + ":" + t.Port);
            }
            RefreshList();
            _statusLabel.Text = doneMessage + " 在线 " + (targets.Count - offline.Count) + " 台，离线 " + offline.Count + " 台。";
            // When any entry is expired or due soon, this replaces the label with the result text
            // followed by the expiry note.
            UpdateExpireStatus(_statusLabel.Text + " ");
            if (notifyOffline && offline.Count > 0)
                MessageBox.Show(this, "以下服务器离线：\n" + string.Join("\n", offline), "离线提醒", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void RefreshSelectedOnlineAsync()
        {
            var list = _list.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag as ServerEntry).Where(s => s != null).ToList();
            RefreshOnlineAsync(list, "选中服务器连通检测完成。");
        }

        /// <summary>
        /// An optional ping (its time, or -1), then a TCP connect; Latency is the connect time, or -1
        /// when the port could not be reached. A failed ping never decides the result on its own.
        /// Nothing here blocks a pool thread, so many checks at once do not delay one another.
        /// </summary>
        private static async Task<(string Status, int Latency, int Ping)> CheckOnlineAsync(string host, int port, bool usePing)
        {
            int ping = -1;
            if (usePing)
            {
                try
                {
                    using (var p = new Ping())
                    {
                        var reply = await p.SendPingAsync(host, 1000);
                        // A ping failure or exception just leaves ping at -1.
                        if (reply.Status == IPStatus.Success) ping = (int)reply.RoundtripTime;
                    }
                }
                catch { }
            }
            try
            {
                using (var client = new TcpClient())
                {
                    // The stopwatch starts before ConnectAsync, so the latency includes name
                    // resolution as well as the TCP handshake.
                    var watch = Stopwatch.StartNew();
                    var connect = client.ConnectAsync(host, port);
                    // The connect is raced against a 3000 ms delay; on timeout the using block
                    // disposes the client while the connect is still pending.
                    if (await Task.WhenAny(connect, Task.Delay(ConnectTimeoutMs)) != connect) return ("× 超时", -1, ping);
                    // Awaiting the finished task rethrows a refused or failed connect, which the
                    // catch turns into a status.
                    await connect;
                    return ("● 在线", (int)watch.ElapsedMilliseconds, ping);
                }
            }
            catch
            {
                // A ping that succeeded shows the host is up but the port is closed. For example
                // ping 12 ms with a refused port gives ("× 端口不通", -1, 12).
                return (ping >= 0 ? "× 端口不通" : "× 离线", -1, ping);
            }
        }
    }
}
