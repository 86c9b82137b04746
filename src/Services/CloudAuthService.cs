using System;
using System.Collections.Generic;

namespace ShortcutToolkit.Services
{
    public class CloudAuthService
    {
        public CloudConfig Config { get; } = new CloudConfig();
        public bool IsLoggedIn => false;

        public void SaveConfig() { throw new NotImplementedException(); }
        public string GetToken() { throw new NotImplementedException(); }
        public bool RefreshToken() { throw new NotImplementedException(); }
        public (bool, string, AuditLogPage) GetAuditLog(int page, int size) { throw new NotImplementedException(); }
        public (bool ok, string message) SendChangePasswordCode(string channel) { throw new NotImplementedException(); }
        public (bool ok, string message) ChangePassword(string oldPassword, string newPassword, string code, string channel) { throw new NotImplementedException(); }
    }

    public class CloudConfig
    {
        public string Email { get; set; } = "";
        public bool AutoSync { get; set; }
        public int DataVersion { get; set; }
        public string LastSyncAt { get; set; }
    }

    public class AuditLogPage
    {
        public List<AuditLogItem> items { get; set; }
    }

    public class AuditLogItem
    {
        public string action { get; set; }
        public string result { get; set; }
        public string device_name { get; set; }
        public string os_info { get; set; }
        public string fail_reason { get; set; }
        public string created_at { get; set; }
        public string ip_address { get; set; }
    }
}
