/*
 * Appends timestamped, tagged lines for the cloud calls to cloud-net.log and provides the
 * truncation and masking that callers apply to bodies before logging them. EndpointProbe holds the
 * result of one endpoint, and EndpointReport collects the probes of one request and turns them
 * into a readable failure message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ShortcutToolkit.Services
{
    /// <summary>Request log of the cloud calls (DataDir/cloud-net.log); secrets are masked by the callers through MaskSensitive.</summary>
    public static class CloudNetLog
    {
        private const int MaxBody = 2000;
        private static readonly object Gate = new object();
        /// <summary>
        /// Matches a quoted secret key, a colon, then a quoted string value; group 1 keeps the key
        /// and colon. Only string values are matched, so a numeric value would stay visible.
        /// </summary>
        private static readonly Regex Secret = new Regex(@"(""(?:password|old_password|new_password|code|token|access_token|refresh_token|encrypted_data)""\s*:\s*)""[^""]*""", RegexOptions.IgnoreCase);

        public static void Write(string tag, string message, Exception ex = null)
        {
            try
            {
                // The exception adds only its type name and message, not a stack trace.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + tag + "] " + message + (ex != null ? " | " + ex.GetType().Name + ": " + ex.Message : "");
                // The lock keeps lines from concurrent calls from interleaving; any IO failure is
                // swallowed so logging never breaks the request being logged.
                lock (Gate) File.AppendAllText(Net35.Combine(AppPaths.DataDir, "cloud-net.log"), line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        public static string Truncate(string text)
        {
            if (text == null) return "";
            // For example, a 2500-character body keeps its first 2000 characters followed by
            // "…(2500 字符)".
            return text.Length <= MaxBody ? text : text.Substring(0, MaxBody) + "…(" + text.Length + " 字符)";
        }

        public static string MaskSensitive(string json)
        {
            // For example, {"password":"abc","email":"x"} becomes {"password":"***","email":"x"};
            // key matching ignores case.
            return json == null ? "" : Secret.Replace(json, "$1\"***\"");
        }
    }

    /// <summary>One endpoint's outcome in a multi-endpoint request.</summary>
    public class EndpointProbe
    {
        public string Url { get; set; }
        public bool Alive { get; set; }
        public int HttpStatus { get; set; }
        public string BusinessCode { get; set; }
        public string Error { get; set; }
    }

    /// <summary>Collects the probes of one request over every endpoint and says per endpoint why it failed.</summary>
    public class EndpointReport
    {
        public string Method { get; }
        public string Path { get; }
        public List<EndpointProbe> Probes { get; } = new List<EndpointProbe>();

        public EndpointReport(string method, string path)
        {
            Method = method;
            Path = path;
        }

        public string BuildMessage(string title)
        {
            // An empty probe list means no endpoint was available at all, which gets its own
            // message.
            if (Probes.Count == 0) return title + "：没有可用的云端地址（" + Method + " " + Path + "）";
            var sb = new StringBuilder(title + "：所有云端地址均不可用（" + Method + " " + Path + "）");
            foreach (var p in Probes)
            {
                sb.Append("\n· ").Append(p.Url).Append(" → ");
                // HttpStatus stays 0 when no response arrived, so the status is shown only for
                // endpoints that answered.
                if (p.HttpStatus > 0) sb.Append("HTTP ").Append(p.HttpStatus).Append(' ');
                if (!Net35.IsWhite(p.BusinessCode)) sb.Append('[').Append(p.BusinessCode).Append("] ");
                // Every probe gets a final word: the error text, or "answered" / "no response"
                // chosen from Alive when no error was recorded.
                sb.Append(Net35.IsWhite(p.Error) ? (p.Alive ? "已应答" : "无响应") : p.Error);
            }
            // Line breaks are flattened so the report takes a single log line, while the caller
            // gets the multi-line text.
            CloudNetLog.Write("REPORT", sb.ToString().Replace("\n", " "));
            return sb.ToString();
        }
    }
}
