/*
 * Stored connection record for one server: protocol, two host fields, port, credentials, room,
 * expiry and notes. Port is nullable so an unset port stays distinct from any number. Clone gives
 * an editable copy.
 */
using System.Collections.Generic;

namespace ShortcutToolkit.Models
{
    public class ServerEntry
    {
        public string Id { get; set; } = "";
        public string Proto { get; set; } = "rdp";
        public string Name { get; set; } = "";
        public string Host { get; set; } = "";
        public string Host2 { get; set; } = "";
        public int? Port { get; set; } = null;
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string ServerRoom { get; set; } = "";
        public string ExpireDate { get; set; } = "";
        public string Remark { get; set; } = "";
        public Dictionary<string, object> Extra { get; set; } = new Dictionary<string, object>();
        public string UpdatedAt { get; set; }
        /// <summary>
        /// Yields an empty string when no port is set, so the display shows a blank rather than 0.
        /// </summary>
        public string PortStr => Port?.ToString() ?? "";
        /// <summary>
        /// Copies each field. Extra gets a new dictionary, so adding or removing keys on the clone
        /// leaves the original unchanged, but the object values inside remain shared.
        /// </summary>
        public ServerEntry Clone() =>
            new ServerEntry {
                Id = Id, Proto = Proto, Name = Name, Host = Host, Host2 = Host2,
                Port = Port, Username = Username, Password = Password,
                ServerRoom = ServerRoom, ExpireDate = ExpireDate, Remark = Remark,
                UpdatedAt = UpdatedAt,
                Extra = new Dictionary<string, object>(Extra) };
    }
}
