using System;

namespace ShortcutToolkit.Services
{
    public static class MasterVault
    {
        public static event EventHandler Locked;
        public static bool HasMasterPassword => false;
        public static bool IsLocked => false;
        public static void Lock() { Locked?.Invoke(null, EventArgs.Empty); }
        public static bool TryUnlock(string password) { throw new NotImplementedException(); }
    }
}
