/*
 * Decides whether a game is running by polling running process paths every two seconds and
 * matching them against the install folders of known game platforms, plus extra folders from
 * config. The singleton loads the platform list when it is built, and LoadFromConfig can be called
 * again to swap in a fresh list. Each poll raises GameModeStarted or GameModeStopped only when the
 * in-game state flips.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AviraLib;
using Utilizr;
using Utilizr.Logging;

namespace Engine.Win.GameMode
{
    public class GameModePathsMonitor
    {
        private const string LOG_CAT = "GameMode";
        private const int POLL_INTERVAL = 2000;

        public static GameModePathsMonitor Instance { get; } = new GameModePathsMonitor();

        public GameModeLogger Logger { get; } = new GameModeLogger();
        public bool IsInGameMode { get; private set; }

        public event Action GameModeStarted;
        public event Action GameModeStopped;

        private List<DistributionPlatform> _platforms;
        private readonly Timer _timer;

        private GameModePathsMonitor()
        {
            LoadFromConfig();
            // One-shot timer: the first poll runs after 2000 ms and Poll rearms the timer at its
            // end, so two polls never overlap.
            _timer = new Timer(Poll, null, POLL_INTERVAL, Timeout.Infinite);
        }

        public void LoadFromConfig()
        {
            // Reloads the config before reading it, so a repeat call picks up edited excluded and
            // additional paths.
            Loadable<AntivirusConfig>.ReloadInstance();
            var config = Loadable<AntivirusConfig>.Instance;
            var excluded = config.GetGameModeExcludedPaths().ToArray();
            var sep = Path.DirectorySeparatorChar;

            // Replaces the whole list in one assignment. Each pattern is wrapped in separators,
            // e.g. \steamapps\common\ on Windows, so it matches only whole folder names.
            _platforms = new List<DistributionPlatform>
            {
                new DistributionPlatform("Steam", new[] { $"{sep}steamapps{sep}common{sep}" }, excluded),
                new DistributionPlatform("Epic Games", new[] { $"{sep}Epic Games{sep}" }, excluded),
                new DistributionPlatform("GOG", new[] { $"{sep}GOG Galaxy{sep}Games{sep}", $"{sep}GOG Games{sep}" }, excluded),
                new DistributionPlatform("Ubisoft", new[] { $"{sep}Ubisoft Game Launcher{sep}games{sep}" }, excluded),
                new DistributionPlatform("EA", new[] { $"{sep}Origin Games{sep}", $"{sep}EA Games{sep}" }, excluded),
                new DistributionPlatform("Xbox", new[] { $"{sep}XboxGames{sep}" }, excluded),
                new DistributionPlatform("Riot Games", new[] { $"{sep}Riot Games{sep}" }, excluded),
                new DistributionPlatform("Amazon Games", new[] { $"{sep}Amazon Games{sep}Library{sep}" }, excluded),
                new DistributionPlatform("Additional", config.GetGameModeAdditionalPaths().ToArray(), excluded)
            };
        }

        private void Poll(object state)
        {
            try
            {
                // Copied to a local so that a concurrent LoadFromConfig cannot swap the list
                // between checks within one poll.
                var platforms = _platforms;
                var inGame = RunningProcessPaths().Any(path => platforms.Any(p => p.IsManagedPath(path)));
                // Only a change of state raises an event: a game still running, or still absent,
                // on the next poll does nothing.
                if (inGame && !IsInGameMode)
                {
                    IsInGameMode = true;
                    Logger.Info("Game mode started");
                    GameModeStarted?.Invoke();
                }
                else if (!inGame && IsInGameMode)
                {
                    IsInGameMode = false;
                    Logger.Info("Game mode stopped");
                    GameModeStopped?.Invoke();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(LOG_CAT, ex);
            }
            // Rearmed after the catch, so an exception in one poll does not stop later polls.
            _timer.Change(POLL_INTERVAL, Timeout.Infinite);
        }

        private static List<string> RunningProcessPaths()
        {
            var paths = new List<string>();
            foreach (var process in Process.GetProcesses())
            {
                // Each Process is disposed. MainModule can throw for processes this one may not
                // inspect, and those are skipped without logging.
                using (process)
                {
                    try
                    {
                        var path = process.MainModule?.FileName;
                        if (path != null)
                        {
                            paths.Add(path);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return paths;
        }

        public class GameModeLogger
        {
            public void Info(string message)
            {
                Log.Info(LOG_CAT, message);
            }
        }
    }
}
