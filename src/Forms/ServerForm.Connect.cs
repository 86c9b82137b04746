using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Forms
{
    /// <summary>Connecting, batch RDP and the reachability checks of the server tool.</summary>
    public partial class ServerForm
    {
        private void ConnectSelected() { }
        private void BatchRdpConnect() { }
        private void RefreshOnlineAsync() { }
        private void RefreshOnlineAsync(List<ServerEntry> list, string doneMessage) { }
        private void RefreshOnlineAsync(List<ServerEntry> list, string doneMessage, bool notifyOffline) { }
        private void RefreshSelectedOnlineAsync() { }
    }
}
