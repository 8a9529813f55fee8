using System;
using System.IO;
using Utilizr.Info;

namespace Engine.Win.ipc
{
    public static class PID
    {
        /// <summary>
        /// The secret the engine's services and their clients share; tokens are hashed from it. Each
        /// install makes its own on first use, in the data directory, readable by its owner alone.
        /// </summary>
        public static readonly string SS_GUID = ReadOrCreateSecret(Path.Combine(AppInfo.DataDirectory, "ipc-secret"));

        private static string ReadOrCreateSecret(string path)
        {
            if (!File.Exists(path))
            {
                var made = path + "." + Guid.NewGuid().ToString("N");
                using (var writer = new StreamWriter(made, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                {
                    writer.Write(Guid.NewGuid().ToString().Replace("-", "_"));
                }
                try
                {
                    File.Move(made, path);
                }
                catch (IOException)
                {
                    // Another process made it first; theirs is kept.
                    File.Delete(made);
                }
            }
            return File.ReadAllText(path);
        }
    }
}
