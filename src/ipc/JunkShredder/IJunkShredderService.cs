/*
 * The junk shredder contract adds nothing to the scan service. Its callback contract is empty,
 * with one shared instance.
 */
namespace Engine.Win.ipc.JunkShredder
{
    public interface IJunkShredderService : IScanService
    {
    }

    public interface IJunkShredderServiceCallbacks
    {
    }

    public class JunkShredderServiceCallbacks : IJunkShredderServiceCallbacks
    {
        public static JunkShredderServiceCallbacks Instance { get; } = new JunkShredderServiceCallbacks();
    }
}
