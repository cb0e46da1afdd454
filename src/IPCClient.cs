/*
 * Moves receive notifications from a client channel onto a private worker thread before raising
 * ClientReceive. The channel's callback only enqueues a ThreadParam under the mutex and signals an
 * AutoResetEvent. The worker, started by the constructor, wakes, drains the whole queue in order
 * and invokes the subscribers, so handlers never run on the callback's thread. ClearThread ends
 * the worker the next time it wakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DALMEVEX
{
    #region IPCClient

    /// <summary>
    /// 客户端IPC的通讯类，封装了客户端与服务器端的之间的交互动作
    /// </summary>
    [Serializable]
    public class IPCClient
    {
        public event ServerEventHandler ClientReceive;              //服务端可用输入事件

        /// <summary>
        /// 客户端通道
        /// </summary>
        public ClientIPCEventArgs cltArgs = null;

        int id = 0;

        /// <summary>
        /// Guards m_eventList between the receive callback that enqueues and the worker thread that
        /// dequeues.
        /// </summary>
        Mutex m_innerMutex = new Mutex();                           //用于自定义线程池的同步控制
        Thread evnThread = null;                                    //异步事件监听线程
        bool bThreadStart = false;                                 //监听线程开关
        /// <summary>
        /// Auto-reset, so several Set calls made before the worker waits fold into one wake-up;
        /// this is why the worker empties the queue on each wake rather than taking one item.
        /// </summary>
        AutoResetEvent m_thdEvent = new AutoResetEvent(false);      //线程事件
        Queue<ThreadParam> m_eventList = new Queue<ThreadParam>();     //底层事件队列

        /// <summary>
        /// 构造函数
        /// </summary>
        public IPCClient()
        {
            id = Environment.TickCount;

            // The flag must be true before Start, otherwise the worker would read false and end at
            // once.
            bThreadStart = true;
            // Created as a foreground thread, so the process keeps running until ClearThread lets
            // this loop end.
            evnThread = new Thread(InnerEventPopThread);
            evnThread.Start();

            System.Diagnostics.Debug.WriteLine(
                    string.Format("a IPCClient instance has been created , id = {0}", id));
        }

        /// <summary>
        /// 关闭面向服务进程的IPC客户端通道
        /// </summary>
        public void ClearThread()
        {
            // Clearing the flag alone would leave the worker blocked in WaitOne; the Set wakes it
            // so the while test can see false. Items still queued at that moment are dispatched
            // first.
            bThreadStart = false;
            m_thdEvent.Set();

        }

        /// <summary>
        /// 建立客户端的通道
        /// </summary>
        /// <param name="ipcName">替换前：ipcName_IPCServerChannel</param>
        public bool CreateChannel(string ipcName)
        {
            System.Diagnostics.Debug.WriteLine(
                string.Format("Create a new client channel, ipcname is '{0}', id = {1}",
                ipcName, id));

            //创建通道
            cltArgs = new ClientIPCEventArgs(ipcName);
            cltArgs.OnReceiveEvent += new IPCCltEventArgsHandler(
                cltArgs_OnReceive);
            // On failure cltArgs still holds the object whose initialisation failed, and the
            // worker thread keeps running.
            if (!cltArgs.InitialChannel())
            {
                return false;
            }


            return true;
        }

        private void cltArgs_OnReceive(ClientIPCEventArgs args)
        {
            m_innerMutex.WaitOne();

            ThreadParam threadparam = new ThreadParam(
                (int)IPCEventType.E_ReceiveSevEvent, args);

            m_eventList.Enqueue(threadparam);

            m_thdEvent.Set();                                   //线程事件开始

            System.Diagnostics.Debug.WriteLine("IPCClient::cltArgs_OnReceive has been called");
            m_innerMutex.ReleaseMutex();
        }

        /// <summary>
        /// IPCClient类事件处理工作线程
        /// </summary>
        private void InnerEventPopThread()
        {
            ThreadParam threadParam = null;


            while (bThreadStart)
            {

                m_thdEvent.WaitOne();               //睡眠等待事件触发

                // A wake-up with nothing queued, such as the one from ClearThread, goes straight
                // back to the loop test.
                if (m_eventList.Count == 0)
                    continue;

                while (true)
                {
                    m_innerMutex.WaitOne();
                    // Only the dequeue is under the mutex; subscribers are invoked after it is
                    // released, so a slow handler does not block new notices from being queued.
                    threadParam = m_eventList.Dequeue();
                    m_innerMutex.ReleaseMutex();

                    // Event types other than E_ReceiveSevEvent pass through without raising
                    // anything but are still logged.
                    switch (threadParam.eventType)
                    {
                            #region E_ReceiveSevEvent
                        case (int)IPCEventType.E_ReceiveSevEvent:
                            {
                                if (ClientReceive != null)
                                    ClientReceive(this, threadParam.Args);


                                break;
                            }
                            #endregion

                    }


                    System.Diagnostics.Debug.WriteLine(
                        string.Format("IPCClient set server event, event type is {0}",
                                        threadParam.eventType));

                    if (m_eventList.Count == 0)
                        break;
                }



                System.Diagnostics.Debug.WriteLine(
                    string.Format("event in m_eventList has finished, m_eventList.Count = {0}",
                                    m_eventList.Count));
            }
            System.Diagnostics.Debug.WriteLine("InnerEventPopThread has finish");
        }

        #region ThreadParam

        //向服务端端处理线程池传递的参数类
        internal class ThreadParam
        {
            public ClientIPCEventArgs Args = null;
            public int eventType = (int)IPCEventType.E_UnknowEvent;                            //自定义事件为0
            public ThreadParam(int typeId, ClientIPCEventArgs args)
            {
                eventType = typeId;
                Args = args;
            }
        }
        #endregion
    }

    #endregion




}
