using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;

namespace DALMEVEX
{
    public delegate void WriteOptionFinishedHandler();
    public delegate void ClientHasConnectedHandler(string ipcName);
    public delegate void IPCCltEventArgsHandler(ClientIPCEventArgs args);

    [Serializable()]
    public class ClientIPCEventArgs
    {
        /// <summary>
        /// Raised after each callback string is queued, passing this instance so handlers can call
        /// Receive on it.
        /// </summary>
        public event IPCCltEventArgsHandler OnReceiveEvent;
        #region "Variable field"
        /// <summary>
        /// Strings delivered by the server in arrival order; ClientCanReceive fills it and Receive
        /// drains it, both under a lock on the queue itself.
        /// </summary>
        private Queue<string> m_infoBuff = new Queue<string>();
        /// <summary>
        /// Set to true only when InitialChannel finishes every step; IPCClientClose returns at once
        /// while it is false.
        /// </summary>
        private bool m_bConnflg = false;
        /// <summary>
        /// Keeps Send and Receive from running at the same time within this process; being unnamed,
        /// it does not coordinate other processes.
        /// </summary>
        private System.Threading.Mutex m_buffOptMutex = new System.Threading.Mutex();
        private string m_ipcName = string.Empty;
        /// <summary>
        /// Proxy to the server-side DataOperator, used for writing data and for connect and
        /// disconnect notifications.
        /// </summary>
        public DataOperator m_optDt = null;
        /// <summary>
        /// Local DataOperator published on the callback channel for the server to write into.
        /// </summary>
        public DataOperator m_optDt1 = null;
        private System.Runtime.Remoting.Channels.Ipc.IpcClientChannel cltChl = null;
        private System.Runtime.Remoting.Channels.Ipc.IpcServerChannel svrChl = null;
        private System.Runtime.Remoting.ObjRef objRef = null;
        #endregion
        #region "Property"
        public string IPCName
        {
            get
            {
                return m_ipcName;
            }
        }
        #endregion
        #region "Interface function"
        public ClientIPCEventArgs(string ipcName)
        {
            Debug.WriteLine("Create a new ClientIPCEventArgs");
            m_ipcName = ipcName;
        }

        ~ClientIPCEventArgs()
        { }
        public bool InitialChannel()
        {
            try
            {
                IDictionary cltConterServerChlProps = new Hashtable();
                // Channel name and port name both equal the IPC name, so a name "A" talks to port
                // "A".
                cltConterServerChlProps["name"] = m_ipcName;
                cltConterServerChlProps["typeFilterLevel"] = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;
                cltConterServerChlProps["portName"] = m_ipcName;
                //得到是一个ipcClient
                //此时该客户端就能与同名的Server服务器的ipc位置通讯了
                cltChl = new System.Runtime.Remoting.Channels.Ipc.IpcClientChannel(cltConterServerChlProps, null);
                //注册这个该客户端的通道
                ChannelServices.RegisterChannel(cltChl, false);
                //创建到服务器命名管道的通道
                //-------------------------------------------------------------
                string uri = string.Format("ipc://{0}/{0}_DataOperator", m_ipcName);
                m_optDt = (DataOperator)Activator.GetObject(typeof(DataOperator), uri);
                Debug.WriteLine("Client channel has been created");
                //创建给服务器可以通信的通道
                //-------------------------------------------------------------
                System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider typeSink = new System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider();
                //把反序列化的类型限制为低级别，回调只需要传递简单类型的参数
                typeSink.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;
                //得到一个ipcServer
                //服务器已经能发送，客户端已经能接收，还需要服务端的接收通道与客户端发送通道之间建立联系
                IDictionary svrConterClientChlProps = new Hashtable();
                // The "toClt" suffix keeps the callback port apart from the server's port, e.g.
                // "A" becomes "AtoClt".
                svrConterClientChlProps["name"] = m_ipcName + "toClt";
                svrConterClientChlProps["portName"] = m_ipcName + "toClt";
                svrConterClientChlProps["typeFilterLevel"] = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;
                svrChl = new System.Runtime.Remoting.Channels.Ipc.IpcServerChannel(svrConterClientChlProps, typeSink);
                //注册这个该服务器的通道
                ChannelServices.RegisterChannel(svrChl, false);
                //创建供服务器回调的本地对象
                //-------------------------------------------------------------
                m_optDt1 = new DataOperator(m_ipcName+"toClt");
                //MarshalByRefObject 对象的基类，该对象通过使用 transparent 代理以引用而不是按值跨越应用程序域边界。
                //由于 System.AppDomain 类派生自 MarshalByRefObject，因此您可以从一个域来操作另一个域的对象，而不用考虑它们之间的安全边界。
                //静态Marshal使一个 MarshalByRefObject（远程对象）的实例在应用程序域内可用。
                objRef = RemotingServices.Marshal(m_optDt1, m_ipcName + "_DataOperatortoClt");
                // Routes every server write into m_optDt1 to ClientCanReceive.
                m_optDt1.OnServerWriteEvent += new WriteOptionFinishedHandler(ClientCanReceive);
                Debug.WriteLine("Service channel has been created");
                //触发连接事件
                m_optDt.SendConnectEventByClient(this.IPCName);
                // Reached only after the server has been notified of the connection; any earlier
                // exception leaves the flag false.
                m_bConnflg = true;
                return true;
            }
            catch (System.Exception error)
            {
                Debug.WriteLine(string.Format("Initial server channel failed, error message is '{0}'", error.Message));
                // Each teardown step has its own try, because how far setup got decides which
                // channels exist and are registered.
                try
                {
                    System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(cltChl);
                }
                catch
                { }
                try
                {
                    System.Runtime.Remoting.RemotingServices.Disconnect(m_optDt1);
                    System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(svrChl);
                }
                catch
                { }
                Debug.WriteLine("Channel has been unregisted in InitialChannel");
                m_bConnflg = false;
                return false;
            }
        }
        /// <summary>
        /// Copies m_optDt1.Read into the queue, then raises OnReceiveEvent after the lock is
        /// released, so a handler can call Receive without blocking on it.
        /// </summary>
        private void ClientCanReceive()
        {
            lock (m_infoBuff)
                m_infoBuff.Enqueue(m_optDt1.Read);
            if (OnReceiveEvent != null)
                OnReceiveEvent(this);
        }
        
        /// <summary>
        /// Notifies the server, unregisters the client channel, disconnects the callback object,
        /// then unregisters the server channel. An exception stops the remaining steps and leaves
        /// m_bConnflg true.
        /// </summary>
        public void IPCClientClose()
        {
            //未成功连接
            try
            {
                if (!m_bConnflg)
                    return;
                //-------------------------------------------------------------
                try
                {
                    // A failed notification is ignored so that local teardown still runs.
                    m_optDt.ClientDisconnectEvent(IPCName);
                }
                catch
                { }
                //-------------------------------------------------------------
                System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(cltChl);
                cltChl = null;
                //-------------------------------------------------------------
                System.Runtime.Remoting.RemotingServices.Disconnect(m_optDt1);
                System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(svrChl);
                objRef = null;
                svrChl = null;
                //-------------------------------------------------------------
                m_bConnflg = false;
            }
            catch (System.Exception error)
            {
                Debug.WriteLine(string.Format("Client Close failed, error message is '{0}', ipcName is {1}", error.Message,m_ipcName));
            }
        }
        /// <summary>
        /// Returns the number of characters sent, e.g. 5 for "hello". It returns 0 when not
        /// connected, when the server's Writeflag is false, or on any remoting error.
        /// </summary>
        public int Send(string info)
        {
            if (m_optDt == null)
            {
                Debug.WriteLine("m_optDt==null Send " + info + " failed!!");
                return 0;
            }
            try 
            {
                // A false Writeflag drops the message; it is not kept for a later retry.
                if (!m_optDt.Writeflag)
                {
                    Debug.WriteLine("!m_optDt.Writeflag Send " + info + " failed!!");
                    return 0;
                }
                    
                m_buffOptMutex.WaitOne();//等待
                try
                {
                    // Write and ClientWriteEvent stay together under the mutex so another local
                    // Send cannot replace Write before the server is signalled.
                    m_optDt.Write = info;
                    m_optDt.ClientWriteEvent();
                }
                finally
                {
                    m_buffOptMutex.ReleaseMutex();
                }
                Debug.WriteLine("Send " + info + " successfully!!");
                return info.Length;
            }
            catch (System.Exception error)
            {
                Debug.WriteLine(string.Format("Send Operation error, message is {0}, ipcname is {1}", error.Message,m_ipcName));
                return 0;
            }
        }
        /// <summary>
        /// Moves the oldest buffered string into buff and returns its length. On an empty queue
        /// Dequeue throws, which is caught, so buff is left as it was and 0 is returned, the same
        /// result as for an empty message.
        /// </summary>
        public int Receive(ref string buff)
        {
            // Stays null until InitialChannel reaches the callback setup, so nothing can have been
            // buffered.
            if (m_optDt1 == null)
                return 0;
            try
            {
                m_buffOptMutex.WaitOne();//等待
                try
                {
                    lock (m_infoBuff)
                        buff = m_infoBuff.Dequeue();
                }
                finally
                {
                    m_buffOptMutex.ReleaseMutex();
                }
                return buff.Length;
            }
            catch (System.Exception error)
            {
                Debug.WriteLine(string.Format("Receive Operation error, message is {0}, ipcname is {1}", error.Message,m_ipcName));
                return 0;
            }
        }
        #endregion
    }
}
