/*
 * Owns one named IPC link on the server side. An IpcServerChannel publishes a DataOperator that
 * the client writes into. After the client announces itself, an IpcClientChannel holds a proxy to
 * the client's own DataOperator, which is used for sending. Notices from the published object
 * reach ClientHasConnected, ServerCanReceive and ClientDisconnect, which filter by channel name,
 * move incoming text into a local queue and raise OnConnect, OnReceive and OnDisconnect.
 * InitialChannel comes first, and Send has nothing to write to until ClientHasConnected has run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Collections;
using System.Runtime.Serialization.Formatters;

namespace DALMEVEX
{
    #region ServerIPCEventArgs

    /// <summary>
    /// 服务端IPC通道事件参数类，封装服务端针对单个IPC通道相关操作
    /// </summary>
    [Serializable]
    public class ServerIPCEventArgs
    {
        public event IPCSrvEventArgsHandler OnConnect;              //IPC连入事件
        public event IPCSrvEventArgsHandler OnReceive;              //IPC收到req数据事件
        public event IPCSrvEventArgsHandler OnDisconnect;           //IPC断开连接事件

        IpcServerChannel svrChl = null;                             //与客户端通信用的IPC Channel
        IpcClientChannel cltChl = null;                             //与客户端通信用的IPC Channel
        ObjRef objRef = null;                                       //用于远程操作的对象

        /// <summary>
        /// Serialises Send and Receive with each other within this process; the queue is
        /// additionally locked on m_infoBuff because ServerCanReceive fills it without this mutex.
        /// </summary>
        Mutex m_buffOptMutex = new Mutex();                         //信息收发缓冲区操作锁

        /// <summary>
        /// Holds texts written by the client, in arrival order, until Receive takes them; cleared
        /// on disconnect and on a failed Send.
        /// </summary>
        Queue<string> m_infoBuff = new Queue<string>();             //接收数据缓冲区 

        string m_ipcName = string.Empty;                            //IPC通道的名字
        public string IPCName                                       //IPC通道名字的访问属性
        {
            get { return m_ipcName; }
        }

        DataOperator m_optDt = null;                                //操作类,双向共享对象
        /// <summary>
        /// Proxy to the object the client publishes; it is null until ClientHasConnected and again
        /// after a disconnect or close, and Send refuses to write while it is null.
        /// </summary>
        DataOperator m_optDt1 = null;                               //操作类,客户端通信使用

        /// <summary>
        /// ServerIPCEventArgs类的构造函数
        /// </summary>
        public ServerIPCEventArgs(string ipcName)
        {
            m_ipcName = ipcName;
        }

        /// <summary>
        /// 服务器端通道初始化函数，用于建立通道并注册操作类
        /// </summary>
        public bool InitialChannel()
        {

            try
            {
                #region 服务器端通信通道类的初始化

                BinaryServerFormatterSinkProvider binFormat = new BinaryServerFormatterSinkProvider();
                // The Low filter level limits which types the binary formatter will deserialize
                // from incoming calls.
                binFormat.TypeFilterLevel = TypeFilterLevel.Low;
                IDictionary hashtable = new Hashtable();
                hashtable["name"] = m_ipcName;
                hashtable["portName"] = m_ipcName;
                hashtable["typeFilterLevel"] = TypeFilterLevel.Low;
                svrChl = new IpcServerChannel(hashtable, binFormat);

                ChannelServices.RegisterChannel(svrChl);                                    //注册Channel

                m_optDt = new DataOperator(m_ipcName);                                      //初始化操作类
                objRef = RemotingServices.Marshal(                                          //在Channel里注册此操作类
                  m_optDt,
                  m_ipcName + "_DataOperator");

                m_optDt.OnConnectedEvent += new ClientHasConnectedHandler(                  //构造操作类的事件处理函数
                    ClientHasConnected);
                m_optDt.OnClientWriteEvent += new WriteOptionFinishedHandler(
                    ServerCanReceive);
                m_optDt.OnDisconnectedEvent += new ClientHasConnectedHandler(
                    ClientDisconnect);


                #endregion

                return true;
            }
            catch (Exception error)
            {
                // Any exception, whether from registering the channel or marshaling the object, is
                // logged and reported as false.
                System.Diagnostics.Debug.WriteLine(
                    string.Format("Initial server channel failed, error message is '{0}'", error.Message));

                return false;
            }
        }

        /// <summary>
        /// 一个IPC通道的关闭操作
        /// </summary>

        public void IPCClientClose()
        {
            try
            {
                RemotingServices.Disconnect(m_optDt);
                ChannelServices.UnregisterChannel(svrChl);
                if (cltChl != null)                                 //客户端还连着时，注销向客户端发送的通道
                    ChannelServices.UnregisterChannel(cltChl);

                objRef = null;
                svrChl = null;
                cltChl = null;
                m_optDt1 = null;
            }
            catch (Exception error)
            {
                System.Diagnostics.Debug.WriteLine(
                    string.Format("Client Close failed, error message is '{0}'", error.Message));
            }

        }

        /// <summary>
        /// 客户连上事件处理函数，操作类的客户连上事件响应函数
        /// </summary>
        /// <param name="ipcName"></param>
        public void ClientHasConnected(string ipcName)
        {
            // Notices whose name differs from this channel's are ignored without raising
            // OnConnect.
            if (!m_ipcName.Equals(ipcName)) return;

            // Raised before the return channel is built, so subscribers see m_optDt1 as null on a
            // first connection, or still pointing at the previous proxy on a reconnect.
            if (OnConnect != null)
                OnConnect(this);


            IDictionary hashtable = new Hashtable();
            hashtable["name"] = m_ipcName + "toClt";                                        //建立用于向客户端发送指令的通道
            hashtable["typeFilterLevel"] = TypeFilterLevel.Full;
            hashtable["portName"] = m_ipcName + "toClt";
            // On a reconnect, the old return channel is unregistered first so the new one with the
            // same name can be registered.
            if (cltChl != null)                                                             //上次连接的通道还没有注销
                ChannelServices.UnregisterChannel(cltChl);
            cltChl = new IpcClientChannel(hashtable, null);
            ChannelServices.RegisterChannel(cltChl);

            string str = string.Format("ipc://{0}toClt/{0}_DataOperatortoClt", m_ipcName);    //在新建立的通道中注册操作类
            m_optDt1 = (DataOperator)Activator.GetObject(
                typeof(DataOperator), str);

        }

        /// <summary>
        /// 读取数据事件处理函数
        /// </summary>
        public void ServerCanReceive()
        {
            lock (m_infoBuff)
                m_infoBuff.Enqueue(m_optDt.Read);

            if (OnReceive != null)
                OnReceive(this);

            System.Diagnostics.Debug.WriteLine("ServerIPCEventArgs.ServerCanReceive has called");

        }

        /// <summary>
        /// 操作类中的客户端断开连接事件函数，最后的关闭工作
        /// </summary>
        /// <param name="ipcName"></param>
        public void ClientDisconnect(string ipcName)
        {
            if (!m_ipcName.Equals(ipcName)) return;

            // Subscribers run before the proxy and return channel are dropped and before the queue
            // is cleared, so they can still take buffered text.
            if (OnDisconnect != null)
                OnDisconnect(this);

            try
            {
                m_optDt1 = null;
                ChannelServices.UnregisterChannel(cltChl);

                System.Diagnostics.Debug.WriteLine(
                    string.Format("unregister client channel success, ipcName is {0}", cltChl.ChannelName));
                cltChl = null;

                lock (m_infoBuff)
                    m_infoBuff.Clear();

            }
            catch (Exception error)
            {

                System.Diagnostics.Debug.WriteLine(
                    string.Format("Unregister operation failed, exception message is {0}", error.Message));
            }

        }


        /// <summary>
        /// 向客户端发送数据的函数
        /// </summary>
        /// <param name="info"></param>
        public int Send(string info)
        {
            // Returns 0 in three cases: no proxy yet, the client has not yet read the previous
            // text, or any exception. Otherwise it returns info.Length, so sending an empty string
            // also returns 0.
            if (m_optDt1 == null)                                   //判断该通道是否建立
            {
                System.Diagnostics.Debug.WriteLine("m_optDt1 == null send " + info + " failed");

                return 0;
            }


            try
            {
                // Each access to m_optDt1 is a cross-process call on the client's object;
                // Writeflag is true only when the client's slot is empty.
                if (!m_optDt1.Writeflag)                               //客户端的数据还没有读
                {
                    System.Diagnostics.Debug.WriteLine("!m_optDt1.Writeflag send " + info + " failed");
                    return 0;
                }

                //读和写的过程中加锁
                m_buffOptMutex.WaitOne();
                try
                {
                    // Write fills the client's slot, then ServerWriteEvent raises
                    // OnServerWriteEvent inside the client process so its handler can Read the
                    // text.
                    m_optDt1.Write = info;                                  //发送数据
                    m_optDt1.ServerWriteEvent();                            //发送数据事件
                }
                finally
                {
                    m_buffOptMutex.ReleaseMutex();
                }

                System.Diagnostics.Debug.WriteLine(" send " + info + " successfully");

                return info.Length;
            }
            catch (Exception err)
            {
                // A failed send also discards every text still waiting in the receive queue.
                lock (m_infoBuff)
                    m_infoBuff.Clear();

                System.Diagnostics.Debug.WriteLine(
                    string.Format("Send Operation error, message is {0}, ipcname is {1}",
                    err.Message,
                    m_ipcName));

                return 0;
            }

        }

        /// <summary>
        /// 读取接收源程序发送过来的数据的函数
        /// </summary>
        /// <param name="buff"></param>
        /// <returns></returns>
        public int Receive(ref string buff)
        {
            if (m_optDt == null)
                return 0;


            try
            {
                m_buffOptMutex.WaitOne();
                try
                {
                    lock (m_infoBuff)
                        buff = m_infoBuff.Dequeue();
                }
                finally
                {
                    m_buffOptMutex.ReleaseMutex();
                }

                // An empty text also returns 0, so 0 alone does not mean that nothing was taken.
                return buff.Length;

            }
            catch (Exception error)
            {

                System.Diagnostics.Debug.WriteLine(
                    string.Format("Receive Operation error, message is {0}, ipcname is {1}",
                    error.Message,
                    m_ipcName));

                return 0;
            }
        }

    }
    #endregion

}
