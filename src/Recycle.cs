using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace CyriTia {
    /// <summary>
    /// 휴지통에서 파일을 되살립니다。
    ///  1) 직접 되돌리기(Fast)는 $I파일에서 지우기 전 경로를 읽어 짝이 되는 $R 항목을 제자리로 옮깁니다。
    ///  2) 그게 안 되면 셸(Shell.Application)의 휴지통 항목에서 같은 폴더·이름의 가장 최근 항목을 찾아 되살립니다。
    /// </summary>
    internal static class Recycle {

        /// <summary>경로를 휴지통에서 되살립니다 (직접 되돌리기가 안 되면 셸 방식)</summary>
        public static bool Restore(string path) {
            // Exceptions from Fast, such as a failed move, are swallowed so the shell method still
            // runs.
            try { if (Fast(path)) return true; } catch { }
            return Shell(path);
        }

        /// <summary>휴지통 $I로 되살리기 (지우기 전 경로를 알 때)</summary>
        private static bool Fast(string path) {
            // A file already at the target ends the direct attempt, since the move would collide
            // with it.
            if (File.Exists(path)) return false;
            string root = Path.GetPathRoot(Path.GetFullPath(path));
            // Deleted items sit under $Recycle.Bin in a folder named by the user's SID, on the
            // original path's drive.
            string sid = WindowsIdentity.GetCurrent().User.Value;
            var bin = new DirectoryInfo(Path.Combine(root, "$Recycle.Bin", sid));
            if (!bin.Exists) return false;

            foreach (var info in bin.GetFiles("$I*").OrderByDescending(f => f.LastWriteTimeUtc).Take(500)) {
                string orig = ReadOrig(info.FullName);
                // The stored path is compared with path as given, not its full form, ignoring
                // case.
                if (orig == null || !string.Equals(orig, path, StringComparison.OrdinalIgnoreCase)) continue;

                string data = Path.Combine(bin.FullName, "$R" + info.Name.Substring(2));
                if (File.Exists(data)) File.Move(data, path);
                else if (Directory.Exists(data)) Directory.Move(data, path);
                else continue;

                try { File.Delete(info.FullName); } catch { }
                return File.Exists(path) || Directory.Exists(path);
            }
            return false;
        }

        /// <summary>$I 파일의 지우기 전 경로만 읽습니다 (형식 1·2)。</summary>
        public static string ReadOrig(string infoFile) {
            byte[] b = File.ReadAllBytes(infoFile);
            if (b.Length < 24) return null;
            long fmt = BitConverter.ToInt64(b, 0);
            if (fmt == 2 && b.Length >= 28) {
                // Version 2 keeps a character count at offset 24 and the path from 28; n = 10
                // needs 28 + 20 = 48 bytes.
                int n = BitConverter.ToInt32(b, 24);
                if (n <= 0 || 28 + n * 2 > b.Length) return null;
                return Encoding.Unicode.GetString(b, 28, n * 2).TrimEnd('\0');
            }
            // Version 1 holds a fixed 520-byte UTF-16 field from offset 24, cut at the first null.
            if (fmt == 1 && b.Length >= 544)
                return Encoding.Unicode.GetString(b, 24, 520).Split('\0')[0];
            return null;
        }

        private static bool Shell(string path) {
            try {
                Type shellType = Type.GetTypeFromProgID("Shell.Application");
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic folder = shell.NameSpace(10);     // 10 = ssfBITBUCKET (휴지통)
                string dir = Path.GetDirectoryName(path);
                string name = Path.GetFileName(path);

                dynamic match = null;
                DateTime best = DateTime.MinValue;
                foreach (dynamic item in folder.Items()) {
                    string orig = Convert.ToString(item.ExtendedProperty("System.Recycle.DeletedFrom"));
                    string itemName = Convert.ToString(item.Name);
                    if (!string.Equals(orig, dir, StringComparison.OrdinalIgnoreCase)) continue;
                    // The item name may match with or without its extension.
                    if (!string.Equals(itemName, name, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(itemName, Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase))
                        continue;

                    DateTime d;
                    try { d = (DateTime)item.ExtendedProperty("System.Recycle.DateDeleted"); }
                    catch { d = DateTime.MinValue; }
                    // The first match is taken, then replaced only by a strictly later deletion
                    // date; unreadable dates count as MinValue.
                    if (match == null || d > best) { match = item; best = d; }
                }

                if (match == null) return false;

                match.InvokeVerb("undelete");

                // Polls up to 20 times at 100 ms, about two seconds, for the file to appear.
                for (int i = 0; i < 20 && !File.Exists(path); i++) Thread.Sleep(100);
                return File.Exists(path);
            } catch {
                return false;
            }
        }
    }
}
