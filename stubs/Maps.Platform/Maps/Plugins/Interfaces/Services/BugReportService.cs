// Stand-in for the plug-in framework's bug reports: writes a comment and the files of the log folder into a tar
// file in the user's bug report folder and returns its path.
using System;
using System.IO;
using System.Text;

namespace Maps.Plugins.Interfaces.Services
{
    public class BugReportService : IBugReportService
    {
        private readonly string logFolder;

        public BugReportService(string logFolder, string userBugReportsPath)
        {
            this.logFolder = logFolder;
            UserBugReportsPath = userBugReportsPath;
        }

        public string UserBugReportsPath { get; }

        public string GenerateBugReport(string comment, bool includeProject)
        {
            Directory.CreateDirectory(UserBugReportsPath);
            string path = Path.Combine(UserBugReportsPath, $"BugReport_{DateTime.Now:yyyyMMdd_HHmmss}.tar");
            using (var tar = new FileStream(path, FileMode.CreateNew))
            {
                WriteEntry(tar, "comment.txt", Encoding.UTF8.GetBytes(comment ?? string.Empty));
                if (Directory.Exists(logFolder))
                {
                    foreach (string file in Directory.GetFiles(logFolder))
                    {
                        byte[] content;
                        using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var copy = new MemoryStream())
                        {
                            source.CopyTo(copy);
                            content = copy.ToArray();
                        }
                        WriteEntry(tar, "logs/" + Path.GetFileName(file), content);
                    }
                }
                tar.Write(new byte[1024], 0, 1024);
            }
            return path;
        }

        /// <summary>Writes one file as a ustar header and its content padded to 512 bytes.</summary>
        private static void WriteEntry(Stream tar, string name, byte[] content)
        {
            var header = new byte[512];
            Put(header, 0, name.Length > 100 ? name.Substring(name.Length - 100) : name);
            Put(header, 100, "0000644");
            Put(header, 108, "0000000");
            Put(header, 116, "0000000");
            Put(header, 124, Convert.ToString(content.Length, 8).PadLeft(11, '0'));
            Put(header, 136, Convert.ToString(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 8).PadLeft(11, '0'));
            header[156] = (byte)'0';
            Put(header, 257, "ustar");
            Put(header, 263, "00");
            for (int i = 148; i < 156; i++)
            {
                header[i] = (byte)' ';
            }
            int checksum = 0;
            foreach (byte b in header)
            {
                checksum += b;
            }
            Put(header, 148, Convert.ToString(checksum, 8).PadLeft(6, '0'));
            header[154] = 0;
            header[155] = (byte)' ';
            tar.Write(header, 0, header.Length);
            tar.Write(content, 0, content.Length);
            int padding = (512 - content.Length % 512) % 512;
            tar.Write(new byte[padding], 0, padding);
        }

        private static void Put(byte[] header, int offset, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Array.Copy(bytes, 0, header, offset, bytes.Length);
        }
    }
}
