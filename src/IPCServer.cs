/*
 * Keeps a list of server channels and turns each channel's connect, receive and disconnect notices
 * into the ClientConnected, ClientReceive and ClientDisconnection events. CreateChannel builds a
 * ServerIPCEventArgs, stores it only if its channel starts, and wires its three events to the
 * handlers here. Each handler enqueues a ThreadParam and dispatches the queue at once, on the
 * calling thread and while holding m_innerMutex. No worker thread is involved, and notices from
 * different channels are delivered one at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DALMEVEX
{
    #region IPCServer
    /// <summary>
    /// 服务器端的IPC通讯类，封装了服务器端的开启，关闭，以及发送接收等一系列动作
    /// </summary>
    [Serializable]
    public class IPCServer
    {
        public event ClientEventHandler ClientConnected;        //客户端连接接服务端事件
        public event ClientEventHandler ClientReceive;          //客户端发送数据到服务端事件
        public event ClientEventHandler ClientDisconnection;    //客户端断开连接服务端事件


        /// <summary>
        /// Filled only by CreateChannel; no method of this class removes entries, even after a
        /// client disconnects.
        /// </summary>
        private List<ServerIPCEventArgs> m_serverList 
            = new List<ServerIPCEventArgs>();   //单个IPC通道链表

        /// <summary>
        /// 返回当前的IPC通道列表
        /// </summary>
        public List<ServerIPCEventArgs> ClientList
        {
            // Returns the live list, not a copy, so callers that add or remove entries change what
            // GetIPCEventArgsByIPCName searches.
            get { return m_serverList; }
        }

        /// <summary>
        /// Shared by all three handlers, so enqueue and dispatch for one notice complete before
        /// another notice is taken.
        /// </summary>
        Mutex m_innerMutex = new Mutex();                       //IPC操作互斥锁
        Queue<ThreadParam> m_eventList = new Queue<ThreadParam>();//待处理的事件队列

        /// <summary>
        /// 构造函数
        /// </summary>
        public IPCServer()
        {
        }

        public void ClearThread()
        {

        }

        public void StartThread()
        {
 
        }


        /// <summary>
        /// 获取指定IPC名称的通道
        /// </summary>
        /// <param name="ipcName"></param>
        /// <returns></returns>
        public ServerIPCEventArgs GetIPCEventArgsByIPCName(string ipcName)
        {
            // Linear search with exact, case-sensitive comparison; with duplicate names the
            // earliest added channel wins, and an unknown name gives null.
            foreach (ServerIPCEventArgs temp in m_serverList)
            {
                if (ipcName == temp.IPCName)
                    return temp;
            }

            return null;

        }

        /// <summary>
        /// 创建一个提供给客户端通讯的通道
        /// </summary>
        /// <param name="ipcName">替换前 ipcName_IPCServerChannel</param>
        public bool CreateChannel(string ipcName)
        {
            System.Diagnostics.Debug.WriteLine(
                string.Format("Create a new server channel, ipcname is '{0}'", ipcName));

            ServerIPCEventArgs _args = new ServerIPCEventArgs(ipcName);
            // A channel that fails to initialise is neither stored nor subscribed, and the caller
            // only sees false.
            if (!_args.InitialChannel())
                return false;

            m_serverList.Add(_args);
            _args.OnConnect += new IPCSrvEventArgsHandler(
                srvArgs_OnConnect);
            _args.OnReceive += new IPCSrvEventArgsHandler(
                srvArgs_OnReceive);
            _args.OnDisconnect += new IPCSrvEventArgsHandler(
                srvArgs_OnDisconnect);

            return true;

        }

        /// <summary>
        /// 服务端操作类的客户端断开事件处理函数
        /// </summary>
        /// <param name="args">底层发来的事件状态信息</param>
        private void srvArgs_OnDisconnect(ServerIPCEventArgs args)
        {
            System.Diagnostics.Debug.WriteLine("IPCServer get client disconnected event");

            m_innerMutex.WaitOne();

            ThreadParam threadparam = new ThreadParam(
                (int)IPCEventType.E_DisconnectEvent, args);

            m_eventList.Enqueue(threadparam);

            // Dispatch runs synchronously, so ClientDisconnection subscribers finish before
            // ServerIPCEventArgs.ClientDisconnect goes on to unregister the client channel and
            // clear its buffer.
            InnerEventPopThread();

            m_innerMutex.ReleaseMutex();

        }

        /// <summary>
        /// 服务端操作类的数据发送到服务端事件处理函数
        /// </summary>
        /// <param name="args"></param>
        private void srvArgs_OnReceive(ServerIPCEventArgs args)
        {
            System.Diagnostics.Debug.WriteLine("IPCServer get client send event");


            m_innerMutex.WaitOne();

            ThreadParam threadparam = new ThreadParam(
                (int)IPCEventType.E_ReceiveCltEvent, args);

            m_eventList.Enqueue(threadparam);

            // ClientReceive subscribers run before ServerIPCEventArgs.ServerCanReceive returns;
            // the text is already in that channel's queue, so a handler can take it with Receive.
            InnerEventPopThread();

            m_innerMutex.ReleaseMutex();
        }

        /// <summary>
        /// 服务端操作类的客户端连接事件处理函数
        /// </summary>
        /// <param name="args">底层发来的事件状态信息</param>
        private void srvArgs_OnConnect(ServerIPCEventArgs args)
        {
            System.Diagnostics.Debug.WriteLine("IPCServer get client connect event");

            m_innerMutex.WaitOne();

            ThreadParam threadparam = new ThreadParam(
                (int)IPCEventType.E_ConnectSevEvent, args);
            m_eventList.Enqueue(threadparam);

            // ClientConnected subscribers run before ServerIPCEventArgs has built its proxy back
            // to the client, so a Send made from them on a first connection returns 0.
            InnerEventPopThread();
            
            m_innerMutex.ReleaseMutex();
        }

        /// <summary>
        /// IPCServer类事件分发函数
        /// </summary>
        private void InnerEventPopThread()
        {
            ThreadParam threadParam = null;

            while (true)
            {
                if (m_eventList.Count == 0)
                    return;

                // The loop compares i with a count that shrinks on each Dequeue, so one pass takes
                // only part of the queue and the outer loop repeats until it is empty. With three
                // items, i=0 takes one (2 left), i=1 takes one (1 left), i=2 stops, and the next
                // outer pass takes the last.
                for(int i =0; i < m_eventList.Count; i++)
                {
                    threadParam = m_eventList.Dequeue();

                    // Type codes other than these three raise nothing but are still logged.
                    switch (threadParam.eventType)
                    {
                        case (int)IPCEventType.E_ConnectSevEvent:
                            {
                              
                                if (ClientConnected != null)
                                    ClientConnected(this, threadParam.Args);
                                break;
                            }
                        case (int)IPCEventType.E_DisconnectEvent:
                            {
                             
                                if (ClientDisconnection != null)
                                    ClientDisconnection(this, threadParam.Args);
                                break;
                            }
                        case (int)IPCEventType.E_ReceiveCltEvent:
                            {
                            
                                if (ClientReceive != null)
                                    ClientReceive(this, threadParam.Args);
                                break;
                            }
                    }

                    System.Diagnostics.Debug.WriteLine(
                        string.Format("IPCServer set client event, event type is {0}",
                                        threadParam.eventType));
                }
                
            }

        }

        #region ThreadParam

        //向处理线程池传递的参数类
        internal class ThreadParam
        {
            public ServerIPCEventArgs Args = null;
            public int eventType = (int)IPCEventType.E_UnknowEvent;                            //自定义事件为0

            public ThreadParam(int typeId, ServerIPCEventArgs args)
            {
                eventType = typeId;
                Args = args;
            }
        }
        #endregion
    }
    #endregion

}
