// Stand-in for the maker's Utilizr.Info and Utilizr.Hardware libraries: where the app lives and
// keeps its data, what platform it runs on, and a stable id for this machine.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Utilizr.Info
{
    public static class AppInfo
    {
        public const string DATA_DIRECTORY_VARIABLE = "ENGINE_DATA_DIR";

        public static string DataDirectory
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable(DATA_DIRECTORY_VARIABLE);
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Engine");
                }
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string AppDirectory => AppContext.BaseDirectory;

        /// <summary>
        /// A folder or file a stand-in reads: the environment variable when set, else the given
        /// name under the data directory.
        /// </summary>
        public static string SettingPath(string variable, string nameInDataDirectory)
        {
            var value = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(value) ? Path.Combine(DataDirectory, nameInDataDirectory) : value;
        }
    }

    public static class Platform
    {
        public static string OSVersionHuman
        {
            get
            {
                const string osRelease = "/etc/os-release";
                var pretty = File.Exists(osRelease)
                    ? File.ReadAllLines(osRelease).FirstOrDefault(l => l.StartsWith("PRETTY_NAME="))
                    : null;
                return pretty?.Substring("PRETTY_NAME=".Length).Trim('"') ?? RuntimeInformation.OSDescription;
            }
        }

        public static bool Is64BitOS => Environment.Is64BitOperatingSystem;

        public static string[] DotNetFrameworksInstalled
        {
            get
            {
                var runtimeDir = Path.GetDirectoryName(Path.GetDirectoryName(RuntimeEnvironment.GetRuntimeDirectory().TrimEnd(Path.DirectorySeparatorChar)));
                return Directory.GetDirectories(runtimeDir)
                    .SelectMany(framework => Directory.GetDirectories(framework)
                        .Select(version => $"{Path.GetFileName(framework)} {Path.GetFileName(version)}"))
                    .ToArray();
            }
        }
    }
}

namespace Utilizr.Hardware
{
    public static class UniqueID
    {
        public static string GenerateUniqueHardwareID()
        {
            var machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineId))).Substring(0, 32);
        }
    }
}
