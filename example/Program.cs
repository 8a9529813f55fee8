using System;
using Engine.Win.ipc;
using Engine.Win.ipc.Antivirus;

namespace Engine.Example
{
    /// <summary>
    /// Reaches a running engine as the desktop app does: adds an on-demand exclusion folder and
    /// reads the excluded folders back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- <folder to exclude from on-demand scans>");
                return 2;
            }

            IpcClients.AVConnected += (s, e) => Console.WriteLine("Antivirus service connected");
            IpcClients.EndInvoke(IpcClients.Invoke<IAntivirusService>(svc =>
            {
                Console.WriteLine($"Added {args[0]}: {svc.Wrapper().AddFoldersOnDemandExclusions(args[0])}");
                Console.WriteLine("On-demand excluded folders:");
                foreach (var folder in svc.Wrapper().GetOnDemandExcludedFolders())
                {
                    Console.WriteLine("  " + folder);
                }
            }, null, false));
            return 0;
        }
    }
}
