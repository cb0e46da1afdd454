/*
 * Runs a line echo over a named channel. "server NAME" opens the channel, then prints each text it
 * receives and sends it back until Enter is pressed. "client NAME" connects, sends each line of
 * standard input and prints every reply. Both sides attach their event handlers before
 * CreateChannel. Exit code 0 means a normal end, 1 means the channel could not be opened and 2
 * means bad arguments.
 */
using System;
using DALMEVEX;

namespace DALMEVEX.Example
{
    /// <summary>
    /// 示例：Example.exe server NAME 打开通道NAME，把收到的每一行发回给客户端；
    /// Example.exe client NAME 连接通道NAME，发送标准输入的每一行，打印收到的回复
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly two arguments are accepted; any other count or mode word falls through to
            // the usage message.
            if (args.Length == 2 && args[0] == "server")
                return Server(args[1]);
            if (args.Length == 2 && args[0] == "client")
                return Client(args[1]);
            Console.Error.WriteLine("usage: Example.exe server NAME | client NAME");
            return 2;
        }

        static int Server(string ipcName)
        {
            IPCServer server = new IPCServer();
            server.ClientConnected += (sender, e) => Console.WriteLine("connected: " + e.IPCName);
            server.ClientDisconnection += (sender, e) => Console.WriteLine("disconnected: " + e.IPCName);
            server.ClientReceive += (sender, e) =>
            {
                string text = null;
                // Receive fills text through the ref parameter, and the reply goes out through the
                // same event args, so it reaches the client that sent the text.
                e.Receive(ref text);
                Console.WriteLine("received: " + text);
                e.Send(text);                                   //原样发回给客户端
            };
            if (!server.CreateChannel(ipcName))
            {
                Console.Error.WriteLine("could not open channel " + ipcName);
                return 1;
            }
            Console.WriteLine("listening on " + ipcName + ", Enter to stop");
            Console.ReadLine();
            // Enter ends the wait, and every channel in ClientList is then closed.
            foreach (ServerIPCEventArgs channel in server.ClientList)
                channel.IPCClientClose();
            return 0;
        }

        static int Client(string ipcName)
        {
            IPCClient client = new IPCClient();
            client.ClientReceive += (sender, e) =>
            {
                string text = null;
                e.Receive(ref text);
                Console.WriteLine("received: " + text);
            };
            if (!client.CreateChannel(ipcName))
            {
                Console.Error.WriteLine("could not connect to " + ipcName);
                // The event thread is ended on the failure path too, before returning 1.
                client.ClearThread();
                return 1;
            }
            Console.WriteLine("connected to " + ipcName);
            string line;
            // ReadLine returns null once standard input is closed, which ends the loop. Each line
            // is sent without its newline.
            while ((line = Console.ReadLine()) != null)
                client.cltArgs.Send(line);
            // The channel is closed before ClearThread ends the event thread.
            client.cltArgs.IPCClientClose();
            client.ClearThread();                               //结束客户端的事件线程
            return 0;
        }
    }
}
