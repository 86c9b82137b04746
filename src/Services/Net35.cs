using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace ShortcutToolkit.Services
{
    /// <summary>Small runtime helpers shared by every form and service.</summary>
    public static class Net35
    {
        public static void EnableTls()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Checks a capability of the running runtime instead of the Windows registry: the value
        /// tuples the program is built on ship with .NET Framework 4.7 and later (and with Mono).
        /// </summary>
        public static void RequireNet48()
        {
            if (Type.GetType("System.ValueTuple`2", false) != null) return;
            MessageBox.Show("本程序需要 .NET Framework 4.8 运行环境，请安装后再打开。", "快捷工具包", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.Exit(1);
        }

        public static string Combine(params string[] parts)
        {
            return Path.Combine(parts);
        }

        public static bool IsWhite(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static Font UIFont(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Microsoft YaHei UI", size, style);
        }

        public static void WriteAllLines(string path, IEnumerable<string> lines, Encoding encoding)
        {
            File.WriteAllLines(path, lines, encoding);
        }
    }
}
