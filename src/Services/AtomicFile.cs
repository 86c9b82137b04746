/*
 * Writes a file by letting the caller fill a uniquely named temp file in the same folder, then
 * swapping it into place with File.Replace, or File.Move when the target does not yet exist.
 */
using System;
using System.IO;

namespace ShortcutToolkit.Services
{
    /// <summary>配置文件原子写入：同目录临时文件 + Replace/Move。</summary>
    internal static class AtomicFile
    {
        public static void Write(string path, Action<string> writeTemp)
        {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                writeTemp(temp);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                // Removes the temp file left behind when writeTemp or the swap fails.
                try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } // 清理临时文件失败不影响主流程
            }
        }
    }
}
