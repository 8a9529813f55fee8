/*
 * Wraps the junk shredder service in a new ScanServiceWrapper on each call.
 */
namespace Engine.Win.ipc.JunkShredder
{
    public static class IJunkShredderServiceWrapperExtensions
    {
        public static ScanServiceWrapper Wrapper(this IJunkShredderService svc)
        {
            return new ScanServiceWrapper(svc);
        }
    }
}
