// Stand-in for Windows' list of active dial-up (RAS) connections and hanging them up: each active
// connection is a file named after its phone-book entry in a folder (setting ENGINE_RAS_CONNECTIONS).
using System.IO;
using System.Linq;
using Utilizr.Info;

namespace Utilizr.VPN
{
    public static class RasConnections
    {
        private static string Folder => AppInfo.SettingPath("ENGINE_RAS_CONNECTIONS", "ras-connections");

        public static string[] GetActiveConnections()
        {
            var folder = Folder;
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).ToArray() : new string[0];
        }

        public static void HangUp(string entryName)
        {
            File.Delete(Path.Combine(Folder, entryName));
        }
    }
}
