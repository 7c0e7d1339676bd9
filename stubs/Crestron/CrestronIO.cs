// Stand-in for the Crestron SDK's Crestron.SimplSharp.CrestronIO namespace. A processor path such as
// \user\Zenvatix\licence.json maps under the folder that the CRESTRON_FS_ROOT environment variable
// names (the current folder when it is unset).
using System;
using System.IO;
using System.Text;

namespace Crestron.SimplSharp.CrestronIO
{
    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(MapPath(path));
        }

        public static string ReadToEnd(string path, Encoding encoding)
        {
            return System.IO.File.ReadAllText(MapPath(path), encoding);
        }

        internal static string MapPath(string path)
        {
            string root = Environment.GetEnvironmentVariable("CRESTRON_FS_ROOT");
            string relative = path.Replace('\\', '/').TrimStart('/');
            return Path.Combine(string.IsNullOrEmpty(root) ? Directory.GetCurrentDirectory() : root, relative);
        }
    }
}
