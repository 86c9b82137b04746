/*
 * Drives ServerForm and MasterVault through reflection on their private members. The tests add,
 * edit, clone and delete entries through modal dialogs, and they check tab filtering, column
 * sorting, drag reordering, parsing of pasted server details, the choice between two hosts, and
 * the master password with its idle lock. While a form job is blocked in ShowDialog, a WinForms
 * timer keeps ticking and answers each dialog in turn. ServerStorage.Load reads back whatever the
 * form saved to the temporary data directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json;
using ShortcutToolkit.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;

namespace ShortcutToolkit.Tests
{
    public class LocalListTests
    {
        /// <summary>
        /// These flags cover instance and static members, public and private, so private fields,
        /// private methods and nested helpers can all be reached.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// The target can be an instance or a Type. For a Type the method is invoked as static with
        /// a null target. The first method whose name and parameter count both match is used, so
        /// overloads with the same number of parameters are not told apart.
        /// </summary>
        private static object Call(object target, string name, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var m = type.GetMethods(Any).First(x => x.Name == name && x.GetParameters().Length == args.Length);
            return m.Invoke(target is Type ? null : target, args);
        }

        private static T Field<T>(object target, string name)
        {
            // The lookup uses the target's runtime type, and the cast to T fails if the field
            // holds a different type.
            return (T)target.GetType().GetField(name, Any).GetValue(target);
        }

        /// <summary>Runs a form job that opens modal windows; each step answers the newest one, in turn.</summary>
        private static void Modal(ServerForm form, string job, params Action<Form>[] steps)
        {
            // The steps are used in the order given, at most one per timer tick.
            var queue = new Queue<Action<Form>>(steps);
            using (var timer = new Timer { Interval = 300 })
            {
                timer.Tick += (_, __) =>
                {
                    // The newest visible open form other than the main form is taken to be the
                    // window that is waiting for an answer.
                    var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != form && f.Visible);
                    if (top != null && queue.Count > 0)
                    {
                        var step = queue.Dequeue();
                        // BeginInvoke queues the step on that window's thread. The step then runs
                        // after the tick handler returns, inside whichever modal loop is active at
                        // that moment.
                        top.BeginInvoke(new Action(() => step(top)));
                    }
                };
                timer.Start();
                // This call blocks until the job's last modal window closes. The timer still fires
                // because ShowDialog keeps pumping messages.
                Call(form, job);
            }
            // Any step left over means the job opened fewer windows than expected.
            Assert.Empty(queue);
        }

        private static void Ok(Form dialog)
        {
            // Confirms a dialog by clicking its button captioned "确定".
            dialog.Controls.OfType<Button>().First(b => b.Text == "确定").PerformClick();
        }

        private static string[] Hosts(ListView list)
        {
            // Sub-item 1 of each row holds the host, and the tests compare rows by that value.
            return list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToArray();
        }

        [Fact]
        public void ServerForm_AddRefusesEmptyHost_EditKeepsId_CloneAndDeleteSave()
        {
            TestEnv.UseTempDataDir();
            using (var form = new ServerForm())
            {
                form.Show();
                Modal(form, "AddServerByDialog",
                    Ok,
                    box => box.DialogResult = DialogResult.OK,
                    d => { Field<TextBox>(d, "_host").Text = "10.1.1.1"; Field<TextBox>(d, "_port").Text = "x"; Ok(d); },
                    box => box.DialogResult = DialogResult.OK,
                    d => { Field<TextBox>(d, "_port").Text = "3390"; Ok(d); });
                var added = ServerStorage.Load().Single();
                Assert.Equal(("rdp", "10.1.1.1", 3390), (added.Proto, added.Host, added.Port));

                var list = Field<ListView>(form, "_list");
                list.Items[0].Selected = true;
                // Clearing the port stores null rather than 0, and the edit keeps the entry's Id.
                Modal(form, "EditSelectedByDialog", d => { Field<TextBox>(d, "_remark").Text = "web"; Field<TextBox>(d, "_port").Text = ""; Ok(d); });
                var edited = ServerStorage.Load().Single();
                Assert.Equal((added.Id, "web", (int?)null), (edited.Id, edited.Remark, edited.Port));

                // Cloning opens a single dialog. The copy's remark gets the " - 副本" suffix and the
                // copy gets its own Id.
                Modal(form, "CloneSelected", Ok);
                var two = ServerStorage.Load();
                Assert.Equal(new[] { "web", "web - 副本" }, two.Select(s => s.Remark));
                Assert.NotEqual(two[0].Id, two[1].Id);

                foreach (ListViewItem item in list.Items) item.Selected = true;
                // With every row selected, one confirmation removes all entries from both storage
                // and the list.
                Modal(form, "DeleteEntry", box => box.DialogResult = DialogResult.OK);
                Assert.Empty(ServerStorage.Load());
                Assert.Empty(list.Items);
            }
        }

        [Fact]
        public void Tabs_Sort_AndDragOrder_OnlyTheDragIsSaved()
        {
            TestEnv.UseTempDataDir();
            var a = new ServerEntry { Id = "a", Proto = "rdp", Host = "10.0.0.3" };
            var b = new ServerEntry { Id = "b", Proto = "ssh", Host = "10.0.0.1", Port = 2222 };
            var c = new ServerEntry { Id = "c", Proto = "ssh", Host = "10.0.0.2" };
            // The entries are written straight to the servers file before the form opens, so the
            // form loads them in the order a, b, c.
            File.WriteAllText(AppPaths.ServersPath, JsonConvert.SerializeObject(new[] { a, b, c }));
            using (var form = new ServerForm())
            {
                form.Show();
                var list = Field<ListView>(form, "_list");
                // At first only the rdp entry is listed. Pressing "全部" then shows all three
                // entries in file order.
                Assert.Equal(new[] { "10.0.0.3" }, Hosts(list));
                var bar = form.Controls[0].Controls.OfType<FlowLayoutPanel>().Single();
                bar.Controls.OfType<Button>().Single(x => x.Text == "全部").PerformClick();
                Assert.Equal(new[] { "10.0.0.3", "10.0.0.1", "10.0.0.2" }, Hosts(list));

                // A blank port sorts as its protocol's default: ssh 22 < 2222 < rdp 3389.
                Call(form, "SortByColumn", 2);
                Assert.Equal(new[] { "10.0.0.2", "10.0.0.1", "10.0.0.3" }, Hosts(list));
                // Sorting the same column a second time reverses the order.
                Call(form, "SortByColumn", 2);
                Assert.Equal(new[] { "10.0.0.3", "10.0.0.1", "10.0.0.2" }, Hosts(list));
                Call(form, "SortByColumn", 1);
                Assert.Equal(new[] { "10.0.0.1", "10.0.0.2", "10.0.0.3" }, Hosts(list));

                // _servers is the form's list in saved order, and MoveEntry rearranges it in
                // place. After the first move the list is c,a,b, so servers[0] is c and servers[1]
                // is a, and moving c after a gives a,c,b. The last call moves a to the end.
                var servers = Field<List<ServerEntry>>(form, "_servers");
                Call(form, "MoveEntry", servers[2], servers[0]);          // up: before the target
                Assert.Equal("c,a,b", string.Join(",", ServerStorage.Load().Select(s => s.Id)));
                // Moving an entry saves the new order but leaves the current host sort on screen.
                // RestoreCustomSort shows the saved order c,a,b, which is hosts .2, .3, .1.
                Assert.Equal(new[] { "10.0.0.1", "10.0.0.2", "10.0.0.3" }, Hosts(list));
                Call(form, "RestoreCustomSort");
                Assert.Equal(new[] { "10.0.0.2", "10.0.0.3", "10.0.0.1" }, Hosts(list));
                Call(form, "MoveEntry", servers[0], servers[1]);          // down: after the target
                Assert.Equal("a,c,b", string.Join(",", ServerStorage.Load().Select(s => s.Id)));
                Call(form, "MoveEntry", servers[0], null);                // no target: to the end
                Assert.Equal("c,b,a", string.Join(",", ServerStorage.Load().Select(s => s.Id)));
            }
        }

        [Fact]
        public void ParseServerInfo_ReadsLabelledLines_BothColons_SecondIpIsHost2()
        {
            // ParseServerInfo is static and returns a tuple of seven values, checked here as first
            // IP, second IP, port, user name, password, and the values labelled "机房" and "备注".
            // Full-width and ASCII colons both split a label from its value, and the password
            // keeps its inner colon. The "（默认）" after the port is dropped. The first line and the
            // Description line set nothing.
            var r = ((string, string, int?, string, string, string, string))Call(typeof(ServerForm), "ParseServerInfo",
                "您的服务器已开通\r\nIP地址：1.2.3.4\r\nDescription: web server\r\n备用IP: 5.6.7.8\r\n远程端口：33890（默认）\r\n用户名: administrator\r\n密码：Pa:ss\r\n机房：香港\r\n备注：一服");
            Assert.Equal(("1.2.3.4", "5.6.7.8", (int?)33890, "administrator", "Pa:ss", "香港", "一服"), r);
            var partial = ((string, string, int?, string, string, string, string))Call(typeof(ServerForm), "ParseServerInfo", "主机：9.9.9.9\n账号：root");
            // Labels that are missing leave their values null. "主机" counts as the host label and
            // "账号" as the user label.
            Assert.Equal(("9.9.9.9", null, null, "root", null, null, null), partial);
        }

        [Fact]
        public void SelectHost_UsesHost2OnlyForTheUnicomLineWhenSet()
        {
            TestEnv.UseTempDataDir();
            using (var form = new ServerForm())
            {
                Func<string, string, string> pick = (line, host2) => (string)Call(form, "SelectHost",
                    new ServerEntry { Host = "1.1.1.1", Host2 = host2, Extra = new Dictionary<string, object> { ["defaultLine"] = line } });
                // Host2 is returned only when the line is "unicom" and Host2 is non-empty. In
                // every other case Host is returned.
                Assert.Equal("2.2.2.2", pick("unicom", "2.2.2.2"));
                Assert.Equal("1.1.1.1", pick("unicom", ""));
                Assert.Equal("1.1.1.1", pick("telecom", "2.2.2.2"));
            }
        }

        [Fact]
        public void Vault_SetWrongRightClear()
        {
            TestEnv.UseTempDataDir();
            MasterVault.SetMasterPassword("s3cret");
            Assert.True(MasterVault.HasMasterPassword);
            // The master password is not written to the settings file as plain text.
            Assert.DoesNotContain("s3cret", File.ReadAllText(AppPaths.SettingsPath));
            MasterVault.Lock();
            Assert.True(MasterVault.IsLocked);
            // The comparison is case-sensitive, so "S3cret" fails and the vault stays locked.
            Assert.False(MasterVault.TryUnlock("S3cret"));
            Assert.True(MasterVault.IsLocked);
            Assert.True(MasterVault.TryUnlock("s3cret"));
            Assert.False(MasterVault.IsLocked);
            // An empty password clears the master password. With none set, Lock leaves the vault
            // unlocked.
            MasterVault.SetMasterPassword("");
            Assert.False(MasterVault.HasMasterPassword);
            MasterVault.Lock();
            Assert.False(MasterVault.IsLocked);
        }

        [Fact]
        public void IdleLock_FiresAfterTheIdleMinutesWithoutInput_InputRestartsTheClock()
        {
            TestEnv.UseTempDataDir();
            var s = SettingsService.Load();
            s.LockIdleMinutes = 1;
            SettingsService.Save(s);
            MasterVault.SetMasterPassword("pw");
            int raised = 0;
            EventHandler onLocked = (_, __) => raised++;
            MasterVault.Locked += onLocked;
            try
            {
                var vault = typeof(MasterVault);
                // The last input time is set five minutes in the past. InputFilter then receives a
                // mouse-move message (0x200), which is expected to reset that time to now.
                vault.GetField("_lastInputUtc", Any).SetValue(null, DateTime.UtcNow.AddMinutes(-5));
                var filter = (IMessageFilter)Activator.CreateInstance(vault.GetNestedType("InputFilter", BindingFlags.NonPublic));
                var move = Message.Create(IntPtr.Zero, 0x200, IntPtr.Zero, IntPtr.Zero);
                filter.PreFilterMessage(ref move);
                // CheckIdle takes the moment to test against. At 50 seconds after the input the
                // one-minute limit is not reached; at 61 seconds it is, and the vault locks and
                // raises Locked once.
                Call(vault, "CheckIdle", DateTime.UtcNow.AddSeconds(50));
                Assert.Equal((false, 0), (MasterVault.IsLocked, raised));
                Call(vault, "CheckIdle", DateTime.UtcNow.AddSeconds(61));
                Assert.Equal((true, 1), (MasterVault.IsLocked, raised));

                s = SettingsService.Load();
                // A LockIdleMinutes of 0 turns the idle lock off, so even a day later CheckIdle
                // neither locks nor raises the event.
                s.LockIdleMinutes = 0;
                SettingsService.Save(s);
                Assert.True(MasterVault.TryUnlock("pw"));
                Call(vault, "CheckIdle", DateTime.UtcNow.AddDays(1));
                Assert.Equal((false, 1), (MasterVault.IsLocked, raised));
            }
            finally
            {
                // Locked is a static event, so the handler is removed to keep it from counting in
                // later tests.
                MasterVault.Locked -= onLocked;
            }
        }
    }
}
