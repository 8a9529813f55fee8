// Stand-in for the maker's AviraLib settings: the scanners' exclusions and file-extension choices
// (Filter), the on-access allow list and the antivirus configuration, each kept as a JSON file in
// the data directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utilizr;

namespace AviraLib
{
    public class FilterSettings : Loadable<FilterSettings>
    {
        public List<string> OnDemandFiles { get; set; } = new List<string>();
        public List<string> OnDemandFolders { get; set; } = new List<string>();
        public List<string> OnAccessFiles { get; set; } = new List<string>();
        public List<string> OnAccessFolders { get; set; } = new List<string>();
        public List<string> OnAccessProcesses { get; set; } = new List<string>();
        public string[] OnDemandExtensions { get; set; } = new string[0];
        public string[] OnAccessExtensions { get; set; } = new string[0];
        public ScanFileExtensionSelection OnDemandSelection { get; set; }
        public ScanFileExtensionSelection OnAccessSelection { get; set; }
    }

    /// <summary>
    /// Paths compare case-insensitively. Adding answers false when the path is already there;
    /// removing answers whether something was removed.
    /// </summary>
    public static class Filter
    {
        private static readonly object LOCK = new object();

        public static bool AddFileToOnDemandExclusions(string file) => Add(s => s.OnDemandFiles, file);

        public static bool AddFolderToOnDemandExclusions(string folder) => Add(s => s.OnDemandFolders, folder);

        public static bool RemoveFromOnDemandExclusions(string path, bool isFile) => Remove(s => isFile ? s.OnDemandFiles : s.OnDemandFolders, path);

        public static List<string> GetOnDemandExcludedPaths() => Get(s => s.OnDemandFiles.Concat(s.OnDemandFolders));

        public static List<string> GetOnDemandExcludedFiles() => Get(s => s.OnDemandFiles);

        public static List<string> GetOnDemandExcludedFolders() => Get(s => s.OnDemandFolders);

        public static string[] GetOnDemandFileExtensionsCustom() => Get(s => s.OnDemandExtensions).ToArray();

        public static bool SetOnDemandFileExtensionsCustom(string[] extensions) => Change(s => s.OnDemandExtensions = extensions);

        public static ScanFileExtensionSelection GetOnDemandFileExtensionSelection() => FilterSettings.Instance.OnDemandSelection;

        public static bool SetOnDemandFileExtensionSelection(ScanFileExtensionSelection selection) => Change(s => s.OnDemandSelection = selection);

        public static bool AddFileToOnAccessExclusions(string file) => Add(s => s.OnAccessFiles, file);

        public static bool AddFolderToOnAccessExclusions(string folder) => Add(s => s.OnAccessFolders, folder);

        public static bool AddProcessToOnAccessExclusions(string process) => Add(s => s.OnAccessProcesses, process);

        public static bool RemoveFromOnAccessExclusions(string path, bool isFile) => Remove(s => isFile ? s.OnAccessFiles : s.OnAccessFolders, path);

        public static bool RemoveProcessOnAccessExclusions(string process) => Remove(s => s.OnAccessProcesses, process);

        public static List<string> GetOnAccessExcludedPaths() => Get(s => s.OnAccessFiles.Concat(s.OnAccessFolders));

        public static List<string> GetOnAccessExcludedFiles(bool expandEnvironmentVariables) => Expand(Get(s => s.OnAccessFiles), expandEnvironmentVariables);

        public static List<string> GetOnAccessExcludedFolders(bool expandEnvironmentVariables) => Expand(Get(s => s.OnAccessFolders), expandEnvironmentVariables);

        public static List<string> GetOnAccessExcludedProcesses() => Get(s => s.OnAccessProcesses);

        public static string[] GetOnAccessFileExtensionsCustom() => Get(s => s.OnAccessExtensions).ToArray();

        /// <summary>
        /// No scanner runs here, so there is no selection to refresh.
        /// </summary>
        public static bool SetOnAccessFileExtensionsCustom(string[] extensions, bool refreshScannerSelection) => Change(s => s.OnAccessExtensions = extensions);

        public static ScanFileExtensionSelection GetOnAccessFileExtensionSelection() => FilterSettings.Instance.OnAccessSelection;

        public static bool SetOnAccessFileExtensionSelection(ScanFileExtensionSelection selection) => Change(s => s.OnAccessSelection = selection);

        /// <summary>
        /// An excluded file, or a path under an excluded folder.
        /// </summary>
        public static bool IsWhitelistedOnAccessPath(string path)
        {
            return GetOnAccessExcludedFiles(true).Any(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase))
                || GetOnAccessExcludedFolders(true).Any(d => path.StartsWith(Path.TrimEndingDirectorySeparator(d) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }

        private static List<string> Get(Func<FilterSettings, IEnumerable<string>> list)
        {
            lock (LOCK) return list(FilterSettings.Instance).ToList();
        }

        private static List<string> Expand(List<string> paths, bool expand) => expand ? paths.Select(Environment.ExpandEnvironmentVariables).ToList() : paths;

        private static bool Add(Func<FilterSettings, List<string>> list, string path)
        {
            lock (LOCK)
            {
                var paths = list(FilterSettings.Instance);
                if (paths.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    return false;
                }
                paths.Add(path);
                FilterSettings.SaveInstance();
                return true;
            }
        }

        private static bool Remove(Func<FilterSettings, List<string>> list, string path)
        {
            lock (LOCK)
            {
                if (list(FilterSettings.Instance).RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) == 0)
                {
                    return false;
                }
                FilterSettings.SaveInstance();
                return true;
            }
        }

        private static bool Change(Action<FilterSettings> change)
        {
            lock (LOCK)
            {
                change(FilterSettings.Instance);
                FilterSettings.SaveInstance();
                return true;
            }
        }
    }

    /// <summary>
    /// Files the user allowed on access.
    /// </summary>
    public class OnAccessCache : Loadable<OnAccessCache>
    {
        public List<string> AllowedFiles { get; set; } = new List<string>();

        public static bool IsWhitelisted(string path) => Instance.AllowedFiles.Contains(path, StringComparer.OrdinalIgnoreCase);
    }

    public class AntivirusConfig : Loadable<AntivirusConfig>
    {
        private readonly object _lock = new object();

        public PELSAREXScanAction OnAccessDefaultDetectedAction { get; set; }
        public bool OnAccessAutostart { get; set; } = true;
        public DefinitionUpdateInterval DefinitionUpdateInterval { get; set; } = DefinitionUpdateInterval.Hourly;
        public string QuarantineFailoverLocation { get; set; }
        /// <summary>
        /// Unix seconds (UTC) of the last definitions download.
        /// </summary>
        public long DefinitionsCheckedUtc { get; set; }
        public List<string> GameModeAdditionalPaths { get; set; } = new List<string>();
        public List<string> GameModeExcludedPaths { get; set; } = new List<string>();

        public void AddGameModeAdditionalPath(string path) => AddPath(GameModeAdditionalPaths, path);

        public void AddGameModeExcludedPath(string path) => AddPath(GameModeExcludedPaths, path);

        public void RemoveGameModeAdditionalPath(string path) => RemovePath(GameModeAdditionalPaths, path);

        public void RemoveGameModeExcludedPath(string path) => RemovePath(GameModeExcludedPaths, path);

        public List<string> GetGameModeAdditionalPaths()
        {
            lock (_lock) return GameModeAdditionalPaths.ToList();
        }

        public List<string> GetGameModeExcludedPaths()
        {
            lock (_lock) return GameModeExcludedPaths.ToList();
        }

        private void AddPath(List<string> paths, string path)
        {
            lock (_lock)
            {
                if (!paths.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    paths.Add(path);
                }
            }
        }

        private void RemovePath(List<string> paths, string path)
        {
            lock (_lock) paths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        }
    }
}
