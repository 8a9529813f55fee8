// Stand-in for the UiPath.CoreIpc library: the per-call Message. A client sends it empty; the
// server binds each incoming one to the connection it came on (see Utilizr.IPC).
namespace UiPath.CoreIpc
{
    public class Message
    {
        internal Utilizr.IPC.Connection Connection { get; set; }
    }
}
