/*
 * Declares the URL-blocker IPC contract, which has no calls of its own, and one shared callbacks
 * instance with no members.
 */
using Utilizr.IPC;

namespace Engine.Win.ipc.UrlBlock
{
    public interface IUrlBlockerService : IAuthenticatedService
    {
    }

    public interface IUrlBlockerServiceCallbacks
    {
    }

    public class UrlBlockerServiceCallbacks : IUrlBlockerServiceCallbacks
    {
        public static UrlBlockerServiceCallbacks Instance { get; } = new UrlBlockerServiceCallbacks();
    }
}
