using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Forms
{
    /// <summary>Connecting, batch RDP and the reachability checks of the server tool.</summary>
    public partial class ServerForm
    {
        private void ConnectSelected() { throw new NotImplementedException(); }
        private void BatchRdpConnect() { throw new NotImplementedException(); }
        private void RefreshOnlineAsync() { throw new NotImplementedException(); }
        private void RefreshOnlineAsync(List<ServerEntry> list, string doneMessage) { throw new NotImplementedException(); }
        private void RefreshOnlineAsync(List<ServerEntry> list, string doneMessage, bool notifyOffline) { throw new NotImplementedException(); }
        private void RefreshSelectedOnlineAsync() { throw new NotImplementedException(); }
    }
}
