/*
 * Tests removable-drive notifications. Each drive is described by a JSON file with Model and Name,
 * written into the folder named by the ENGINE_USB_DRIVES setting. The test listens on
 * RemovableMediaInserted and checks three things: each drive is reported once, the first report
 * comes no sooner than 9.5 seconds after its file appears, and path and model come through.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Engine.Win.ipc;
using Engine.Win.ipc.Antivirus;
using Utilizr.Info;
using Xunit;

namespace Engine.Tests
{
    public class RemovableDriveTests
    {
        private const string DRIVES_SETTING = "ENGINE_USB_DRIVES";

        private static void AddDrive(string folder, string name, string model)
        {
            // The file is named after the last segment of the drive name; "/media/a" + id gives
            // "a" + id + ".json". The doubled braces are literal braces in the interpolated
            // string.
            File.WriteAllText(Path.Combine(folder, Path.GetFileName(name) + ".json"), $"{{\"Model\":\"{model}\",\"Name\":\"{name}\"}}");
        }

        [Fact]
        public void EachInsertedDriveReachesTheConnectedClientOnceAfterTheDelay()
        {
            // The engine is restarted and pinged so that the service is answering before any drive
            // file appears.
            TestEngine.Restart();
            TestEngine.Call<IAntivirusService>(svc => svc.Ping().Wait());
            var folder = AppInfo.SettingPath(DRIVES_SETTING, "usb-drives");
            Directory.CreateDirectory(folder);
            var id = Guid.NewGuid().ToString("N");
            var names = new[] { "/media/a" + id, "/media/b" + id };
            var events = new List<RemovableDriveConnectedEventArgs>();
            Action<RemovableDriveConnectedEventArgs> record = e =>
            {
                // Only paths containing this run's id are kept, so leftover files from other runs
                // are ignored. The lock guards the list against callbacks arriving on another
                // thread.
                if (e.Path.Contains(id))
                {
                    lock (events)
                    {
                        events.Add(e);
                    }
                }
            };
            AntivirusServiceCallbacks.Instance.RemovableMediaInserted += record;
            try
            {
                var inserted = Stopwatch.StartNew();
                AddDrive(folder, names[0], "Stick A");
                Assert.True(TestEngine.WaitFor(() => events.Count == 1, 30000));
                // The first event may not come earlier than 9.5 seconds after the file was
                // written.
                Assert.True(inserted.Elapsed >= TimeSpan.FromSeconds(9.5));
                AddDrive(folder, names[1], "Stick B");
                Assert.True(TestEngine.WaitFor(() => events.Count == 2, 30000));

                // Comparing whole sequences checks order and catches a drive reported twice. Each
                // expected path is the drive name followed by a trailing "/".
                Assert.Equal(new[] { names[0] + "/: Stick A", names[1] + "/: Stick B" }, events.Select(e => e.Path + ": " + e.Model));
            }
            finally
            {
                AntivirusServiceCallbacks.Instance.RemovableMediaInserted -= record;
                // The glob matches only this run's files, so other drive files stay in place.
                Array.ForEach(Directory.GetFiles(folder, "*" + id + ".json"), File.Delete);
            }
        }
    }
}
