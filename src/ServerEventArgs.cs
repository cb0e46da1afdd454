/*
 * Declares delegate signatures for IPC event callbacks, each carrying a sender and a server- or
 * client-side argument object.
 */
using System.Security.Permissions;
using System.Runtime.Remoting;

namespace DALMEVEX
{
    public delegate void ClientEventHandler(object sender, ServerIPCEventArgs e);
    public delegate void IPCSrvEventArgsHandler(ServerIPCEventArgs args);
    public delegate  void ServerEventHandler(object sender, ClientIPCEventArgs e);
}
