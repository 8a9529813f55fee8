/*
 * Declares the SSApp IPC contract, which adds nothing to the authenticated base, and one shared
 * callbacks object with no members.
 */
using Utilizr.IPC;

namespace Engine.Win.ipc.SSApp
{
    public interface ISSAppService : IAuthenticatedService
    {
    }

    public interface ISSAppServiceCallbacks
    {
    }

    public class SSAppServiceCallbacks : ISSAppServiceCallbacks
    {
        public static SSAppServiceCallbacks Instance { get; } = new SSAppServiceCallbacks();
    }
}
