using System;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// The startup password that guards the server list: a PBKDF2 hash with its salt in AppSettings.
    /// Once unlocked, no keyboard or mouse input in the program for AppSettings.LockIdleMinutes locks it.
    /// </summary>
    public static class MasterVault
    {
        private const int Iterations = 50000;
        private static bool _unlocked;
        private static int _idleMinutes;
        private static DateTime _lastInputUtc = DateTime.UtcNow;
        private static Timer _idleTimer;

        public static event EventHandler Locked;

        public static bool HasMasterPassword => !Net35.IsWhite(SettingsService.Load().MasterPasswordHash);

        public static bool IsLocked => !_unlocked && HasMasterPassword;

        public static void Lock()
        {
            _unlocked = false;
            Locked?.Invoke(null, EventArgs.Empty);
        }

        public static bool TryUnlock(string password)
        {
            var s = SettingsService.Load();
            if (Net35.IsWhite(s.MasterPasswordHash)) return true;
            byte[] want = Convert.FromBase64String(s.MasterPasswordHash);
            byte[] got = Derive(password ?? "", Convert.FromBase64String(s.MasterPasswordSalt ?? ""), want.Length);
            int diff = want.Length ^ got.Length;
            for (int i = 0; i < want.Length && i < got.Length; i++) diff |= want[i] ^ got[i];
            if (diff != 0) return false;
            MarkUnlocked(s.LockIdleMinutes);
            return true;
        }

        /// <summary>Saves a new salt and hash for the password; an empty password clears it.</summary>
        public static void SetMasterPassword(string password)
        {
            var s = SettingsService.Load();
            if (string.IsNullOrEmpty(password))
            {
                s.MasterPasswordHash = null;
                s.MasterPasswordSalt = null;
            }
            else
            {
                byte[] salt = new byte[16];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
                s.MasterPasswordSalt = Convert.ToBase64String(salt);
                s.MasterPasswordHash = Convert.ToBase64String(Derive(password, salt, 32));
            }
            SettingsService.Save(s);
            MarkUnlocked(s.LockIdleMinutes);
        }

        private static byte[] Derive(string password, byte[] salt, int length)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256))
                return kdf.GetBytes(length);
        }

        private static void MarkUnlocked(int idleMinutes)
        {
            _unlocked = true;
            _idleMinutes = idleMinutes;
            _lastInputUtc = DateTime.UtcNow;
            if (_idleTimer != null) return;
            Application.AddMessageFilter(new InputFilter());
            _idleTimer = new Timer { Interval = 5000 };
            _idleTimer.Tick += (_, __) => CheckIdle(DateTime.UtcNow);
            _idleTimer.Start();
        }

        /// <summary>Locks when unlocked with a password set and the last input is idle minutes (above 0) old.</summary>
        private static void CheckIdle(DateTime nowUtc)
        {
            if (_unlocked && _idleMinutes > 0 && nowUtc - _lastInputUtc >= TimeSpan.FromMinutes(_idleMinutes) && HasMasterPassword)
                Lock();
        }

        /// <summary>Notes the time of every keyboard and mouse message of the program's windows.</summary>
        private sealed class InputFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                if ((m.Msg >= 0x100 && m.Msg <= 0x109) || (m.Msg >= 0x200 && m.Msg <= 0x20E))
                    _lastInputUtc = DateTime.UtcNow;
                return false;
            }
        }
    }
}
