/*
 * Checks that a process started from a folder registered as a game path turns game mode on, and
 * that an exclusion of the same folder overrides the addition. Each test builds its own folder
 * holding a copy of the sleep program and registers it through the antivirus service wrapper. It
 * then starts the copy and polls either the GameModeChanged callback or the monitor's IsInGameMode
 * flag. The finally blocks kill the process and remove the registration so that game mode ends up
 * off.
 */
using System;
using System.Diagnostics;
using System.IO;
using Engine.Win.GameMode;
using Engine.Win.ipc.Antivirus;
using Utilizr.Info;
using Xunit;
using static Engine.Tests.AntivirusServiceTests;

namespace Engine.Tests
{
    public class GameModeTests
    {
        /// <summary>
        /// A GUID-named folder keeps the two tests and repeated runs apart. The executable sits in
        /// a "game" subfolder, so game mode turning on shows that processes below the registered
        /// folder are matched.
        /// </summary>
        private static string GameFolder()
        {
            var folder = Path.Combine(AppInfo.DataDirectory, "games-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "game"));
            File.Copy("/bin/sleep", Path.Combine(folder, "game", "sleep"));
            return folder;
        }

        /// <summary>
        /// The argument 120 keeps the copy alive for two minutes, longer than any wait here, so the
        /// process ends only when the test kills it.
        /// </summary>
        private static Process StartGame(string folder) => Process.Start(Path.Combine(folder, "game", "sleep"), "120");

        [Fact]
        public void AGameStartedFromAnAddedPathTurnsGameModeOnUntilItEnds()
        {
            var folder = GameFolder();
            // The value stays null until the first callback, so the waits below can tell "no event
            // yet" apart from an explicit off.
            bool? inGameMode = null;
            Action<bool> changed = on => inGameMode = on;
            AntivirusServiceCallbacks.Instance.GameModeChanged += changed;
            Process game = null;
            try
            {
                // A whitespace-only path must be refused before the real folder is added.
                Assert.False(Ask(w => w.AddGameAdditionOrExclusion(" ", true)));
                Assert.True(Ask(w => w.AddGameAdditionOrExclusion(folder, true)));
                Assert.Contains(folder, Ask(w => w.GetGameModeAdditionalPaths()));
                game = StartGame(folder);
                Assert.True(TestEngine.WaitFor(() => inGameMode == true));

                game.Kill();
                // The test waits for the exit before polling, so an off notice can only follow the
                // process being gone.
                game.WaitForExit();
                Assert.True(TestEngine.WaitFor(() => inGameMode == false));
            }
            finally
            {
                game?.Kill();
                AntivirusServiceCallbacks.Instance.GameModeChanged -= changed;
                Ask(w => w.RemoveGameAdditionOrExclusion(folder, true));
            }
        }

        [Fact]
        public void AGamePathBothAddedAndExcludedIsNotManaged()
        {
            var folder = GameFolder();
            // The same folder is registered both as an addition and as an exclusion.
            Ask(w => w.AddGameAdditionOrExclusion(folder, true) && w.AddGameAdditionOrExclusion(folder, false));
            var game = StartGame(folder);
            try
            {
                Assert.Contains(folder, Ask(w => w.GetGameModeExcludedPaths()));
                // The wait must time out: game mode has to stay off for the whole six seconds
                // while the game runs.
                Assert.False(TestEngine.WaitFor(() => GameModePathsMonitor.Instance.IsInGameMode, 6000));

                // Removing only the exclusion leaves the addition in place, so the still-running
                // copy should now switch game mode on.
                Assert.True(Ask(w => w.RemoveGameAdditionOrExclusion(folder, false)));
                Assert.True(TestEngine.WaitFor(() => GameModePathsMonitor.Instance.IsInGameMode));
            }
            finally
            {
                game.Kill();
                game.WaitForExit();
                Ask(w => w.RemoveGameAdditionOrExclusion(folder, true));
                // The result is ignored; this only gives game mode time to clear before the next
                // test.
                TestEngine.WaitFor(() => !GameModePathsMonitor.Instance.IsInGameMode);
            }
        }
    }
}
