using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Forms
{
    public class ServerEditDialog : HighDpiForm
    {
        public ServerEntry Result { get; private set; }
        public ServerEditDialog(ServerEntry existing, string proto) { throw new NotImplementedException(); }
    }

    public static class SmartPasteDialog
    {
        public static void Show(IWin32Window owner, bool unlocked, List<ServerEntry> servers) { throw new NotImplementedException(); }
    }

    public static class ServerUnlockDialog
    {
        public static bool PromptUnlock(IWin32Window owner, out string password) { throw new NotImplementedException(); }
        public static bool Prompt(IWin32Window owner, string title, string message, out string password) { throw new NotImplementedException(); }
    }
}
