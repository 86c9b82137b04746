using System;
using System.Windows.Forms;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    /// <summary>The cloud tab of the server tool: account login, the cloud list and its menu.</summary>
    public partial class ServerForm
    {
        private ListView _cloudList;
        private Label _cloudStatusBar;
        private bool _cloudLoggedIn;
        private CloudAuthService _cloudAuth;
        private CloudSyncService _cloudSync;
        private bool _cloudOperationBusy;
        private int _cloudViewVersion;

        private void BuildCloudPanel() { _cloudList = new ListView(); _cloudStatusBar = new Label(); }
        private ToolStripMenuItem BuildCloudMenu() { return new ToolStripMenuItem("云端"); }
        private string GetCloudPassword() { return null; }
        private void UpdateCloudStatus(string message) { }
    }
}
