/*
 * One KaiquConfig object is edited in the PropertyGrid and read by every button. Planning,
 * generating, starting, stopping and exporting all call Plan first on the UI thread, which
 * rebuilds the zone table and checks ports against the machine's current TCP listeners. The
 * resulting plans or jobs go to KaiquService work that RunOff runs on a pool thread. Log and
 * Progress may be called from that work and marshal themselves onto the UI thread. The button row
 * is disabled while a background action runs, so only one runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    /// <summary>
    /// Zone tool: settings in a PropertyGrid over one KaiquConfig; each button plans the zones
    /// afresh from it and runs KaiquService off the UI thread.
    /// </summary>
    public class KaiquForm : ToolFormBase
    {
        private readonly KaiquConfig _cfg = new KaiquConfig();
        private readonly PropertyGrid _grid;
        private readonly ListView _list;
        private readonly TextBox _log;
        private readonly ProgressBar _bar;
        private readonly FlowLayoutPanel _buttons;

        public KaiquForm()
            : base(AppTitle.Header("开区工具"), new Size(900, 600))
        {
            _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = UiTheme.Surface, ForeColor = UiTheme.Text };
            _bar = new ProgressBar { Dock = DockStyle.Bottom, Height = 20 };
            _list = new ListView { Dock = DockStyle.Top, Height = 220, View = View.Details, FullRowSelect = true, GridLines = true, BackColor = UiTheme.Surface, ForeColor = UiTheme.Text };
            var columns = new[] { "序号", "区名", "目录", "基础端口", "网关数", "启动延迟", "冲突端口", "状态" };
            var widths = new[] { 40, 70, 170, 64, 50, 64, 70, 70 };
            for (int i = 0; i < columns.Length; i++) _list.Columns.Add(columns[i], widths[i]);
            _buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(4) };
            AddButton("识别引擎", DetectEngine);
            AddButton("规划", () => Plan());
            AddButton("预生成", Generate);
            // StartAction() is evaluated when the button is clicked. Plan therefore runs on the UI
            // thread before RunOff, and only the returned delegate runs in the background.
            AddButton("启动", () => RunOff("启动", StartAction()));
            AddButton("停止", () => RunOff("停止", StopAction()));
            AddButton("导出计划", ExportPlan);
            _grid = new PropertyGrid { Dock = DockStyle.Left, Width = 290, SelectedObject = _cfg, ToolbarVisible = false };
            // Docking handles the last added control first. The grid takes the full left edge, the
            // buttons and then the list stack at the top, the bar sits at the bottom and the log
            // fills what remains.
            Controls.Add(_log);
            Controls.Add(_bar);
            Controls.Add(_list);
            Controls.Add(_buttons);
            Controls.Add(_grid);
        }

        private void AddButton(string text, Action click)
        {
            var b = new Button { Text = text, Size = new Size(82, 30) };
            b.Click += (_, __) => click();
            _buttons.Controls.Add(b);
        }

        private void Log(string line)
        {
            // Calls from the background work are queued with BeginInvoke, so they keep their order
            // and the worker never waits for the UI.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), line); return; }
            _log.AppendText(DateTime.Now.ToString("HH:mm:ss") + " " + line + Environment.NewLine);
        }

        private void Progress(int done, int total, string message)
        {
            if (InvokeRequired) { BeginInvoke(new Action<int, int, string>(Progress), done, total, message); return; }
            // A non-positive total leaves the bar unchanged. The value is clamped so that a done
            // count above total cannot exceed Maximum.
            if (total <= 0) return;
            _bar.Maximum = total;
            _bar.Value = Math.Min(done, total);
        }

        private async void RunOff(string title, Func<KaiquService.Result> work)
        {
            // Disabling the whole button panel blocks a second action until the await finishes.
            // This holds even when the work throws, because the exception is caught and logged
            // inside the task.
            _buttons.Enabled = false;
            _bar.Value = 0;
            Log("开始" + title);
            // 结果也从后台线程记录，排在该操作自己的日志之后
            await Task.Run(() =>
            {
                try { Log(title + "：" + work().Message); }
                catch (Exception ex) { Log(title + "失败：" + ex.Message); }
            });
            _buttons.Enabled = true;
        }

        private async void DetectEngine()
        {
            // The path is read before switching threads so the background detection never touches
            // the config object.
            string dir = _cfg.TemplatePath;
            _buttons.Enabled = false;
            try
            {
                _cfg.Engine = await Task.Run(() => KaiquService.DetectEngine(dir));
                _grid.Refresh();
                Log("识别引擎：" + _cfg.Engine);
            }
            finally { _buttons.Enabled = true; }
        }

        /// <summary>
        /// BatchCount zones: names get a number when there is more than one; folders are
        /// OutputDirPrefix + number under OutputRoot; ports already listening here are conflicts.
        /// </summary>
        private List<LfZonePlan> Plan()
        {
            // Listeners are read once per call, so a zone's conflicts are those present at
            // planning time.
            var listening = new HashSet<int>(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e => e.Port));
            var plans = new List<LfZonePlan>();
            _list.Items.Clear();
            for (int i = 0; i < _cfg.BatchCount; i++)
            {
                // For example, ZoneName "Z" with BatchCount 3 gives "Z1", "Z2" and "Z3", while
                // BatchCount 1 gives just "Z". A blank ZoneName leaves every name empty.
                string name = Net35.IsWhite(_cfg.ZoneName) ? "" : _cfg.ZoneName.Trim() + (_cfg.BatchCount > 1 ? (i + 1).ToString() : "");
                // A blank OutputRoot leaves TargetDir empty. Folder numbers start at 1 while Index
                // starts at 0. BasePort is GatePort + i × PortBlockStep, so with 7000 and 100 the
                // third zone (i = 2) starts at 7200.
                var p = new LfZonePlan
                {
                    Index = i,
                    ZoneName = name,
                    TargetDir = Net35.IsWhite(_cfg.OutputRoot) ? "" : Net35.Combine(_cfg.OutputRoot.Trim(), _cfg.OutputDirPrefix + (i + 1)),
                    BasePort = _cfg.GatePort + i * _cfg.PortBlockStep,
                    RunGateCount = _cfg.RunGateCount,
                    AutoStartDelay = _cfg.AutoStartDelay
                };
                p.Ports = new LfPorts { BasePort = p.BasePort, RunGateCount = p.RunGateCount };
                // Conflicts are the zone's ports, as LfPorts.AllPorts lists them, that appear in
                // the listener set.
                p.ConflictPorts = p.Ports.AllPorts().Where(listening.Contains).ToList();
                plans.Add(p);
                _list.Items.Add(new ListViewItem(new[] { (i + 1).ToString(), p.ZoneName, p.TargetDir, p.BasePort.ToString(), p.RunGateCount.ToString(),
                    p.AutoStartDelay.ToString(), string.Join(",", p.ConflictPorts), p.StatusText }));
            }
            Log(string.Format("规划 {0} 个区，{1} 个端口冲突", plans.Count, plans.Count(x => x.HasConflict)));
            return plans;
        }

        /// <summary>One job per planned zone, with the config's fields copied by name.</summary>
        private List<KaiquJob> BuildJobs(List<LfZonePlan> plans)
        {
            var jobs = new List<KaiquJob>();
            foreach (var p in plans)
            {
                var job = new KaiquJob();
                // Each public KaiquJob property is filled from the KaiquConfig property of the
                // same name, and only when the types match exactly; other properties keep their
                // defaults. The per-zone fields are overwritten afterwards.
                foreach (var prop in typeof(KaiquJob).GetProperties())
                {
                    var src = typeof(KaiquConfig).GetProperty(prop.Name);
                    if (src != null && src.PropertyType == prop.PropertyType) prop.SetValue(job, src.GetValue(_cfg));
                }
                job.ZoneName = p.ZoneName;
                job.TargetDir = p.TargetDir;
                job.ZoneIndex = p.Index;
                jobs.Add(job);
            }
            return jobs;
        }

        private void Generate()
        {
            var jobs = BuildJobs(Plan());
            // Config values are copied into locals on the UI thread, so the background batch uses
            // the values at the moment of the click even if the grid is edited meanwhile.
            string template = _cfg.TemplatePath;
            int basePort = _cfg.GatePort, step = _cfg.PortBlockStep;
            bool overwrite = _cfg.Overwrite;
            RunOff("预生成", () => KaiquService.RunBatch(jobs, template, basePort, step, overwrite, Log, Progress));
        }

        private Func<KaiquService.Result> StartAction()
        {
            var dirs = Plan().Select(p => p.TargetDir).ToList();
            return () => KaiquService.StartBatch(dirs, Log);
        }

        private Func<KaiquService.Result> StopAction()
        {
            var plans = Plan();
            return () =>
            {
                // Zones are stopped one after another and each result is logged with the zone's
                // name. The overall result is always OK and only counts the zones handled,
                // whatever each stop returned.
                foreach (var p in plans) Log("[" + p.ZoneName + "] " + KaiquService.StopZone(p.TargetDir, Log).Message);
                return new KaiquService.Result { Ok = true, Message = "已处理 " + plans.Count + " 个区" };
            };
        }

        private void ExportPlan()
        {
            var plans = Plan();
            var jobs = BuildJobs(plans);
            // 计划里的登录端口取各区的基础端口
            for (int i = 0; i < jobs.Count; i++) jobs[i].LoginListPort = plans[i].BasePort;
            using (var dlg = new SaveFileDialog { Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*", FileName = "开区计划.txt" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    KaiquService.ExportPlan(dlg.FileName, jobs);
                    Log("已导出计划：" + dlg.FileName);
                }
                catch (Exception ex) { MessageBox.Show(this, "导出失败：" + ex.Message, "导出计划", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }
}
