/*
 * Holds a one-slot string mailbox that another process reaches through .NET Remoting, and raises
 * events in the hosting process when a remote caller invokes its notification methods. A writer
 * checks Writeflag, sets Write, then calls ServerWriteEvent or ClientWriteEvent. The subscriber
 * then takes the text with Read, which empties the slot so Writeflag is true again. Connect and
 * disconnect notices travel the same way and carry the channel name, so a handler can ignore
 * notices meant for another channel.
 */
using System;

using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

using System.Runtime.Serialization.Formatters;

namespace DALMEVEX
{
    /// <summary>
    /// 直接向对方发送消息的操作类，双向对等
    /// </summary>
    public class DataOperator : MarshalByRefObject
    {
        /// <summary>
        /// 服务端操作类的控制权和客户端的控制权限是对等的
        /// 客户端操作类有如下事件和其对应，如下：
        /// 服务端操作类的客户通道相关的事件 :OnConnectedEvent     ClientIPCEventArgs.OnConnect
        /// 服务端操作类的数据发送情况监听事件 :OnClientWriteEvent  ClientIPCEventArgs.OnReceive
        /// 客户端向服务端发送数据的事件 :OnWriteEvent， ServerIPCEventArgs.OnReceive
        /// 监听服务端是否断开通道的事件 : OnDisconnectedEvent      ClientIPCEventArgs.OnDisconnect 
        /// </summary>
        public event ClientHasConnectedHandler OnConnectedEvent;    //客户端连接服务器端（有客户端连入）
        public event WriteOptionFinishedHandler OnServerWriteEvent; //服务端完成数据的写入操作（服务端发送数据到客户端）
        public event WriteOptionFinishedHandler OnClientWriteEvent; //客户端完成数据的写入操作（客户端发送数据到服务端）
        public event ClientHasConnectedHandler OnDisconnectedEvent; //服务端关闭数据传输通道（即客户端断开）

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so a marshaled instance stays
        /// reachable until it is explicitly disconnected.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            //让这个类永远不会销毁
            return null;
        }
        /// <summary>
        /// Empty means nothing is waiting; any non-empty text means the last write has not yet been
        /// taken by Read.
        /// </summary>
        private string InformationStr = string.Empty;   //数据缓冲区

        int id = 0;
        string m_name = string.Empty;
        public DataOperator(string name)
        {
            // TickCount serves only as a tag in the debug output; two instances created within the
            // same tick carry the same id.
            id = Environment.TickCount;
            m_name = name;

            System.Diagnostics.Debug.WriteLine(
                   string.Format("a DataOperator instance has been created, DTid= {0}, name is {1}",
                                    id, m_name));
        }

        /// <summary>
        /// 在服务端发送客户端的连接的函数
        /// </summary>
        public void SendConnectEventByClient(string ipcName)
        {
            // Exceptions thrown by subscribers are logged and swallowed here, so a remote caller
            // does not see a failing connect handler.
            try
            {
                if (OnConnectedEvent != null)
                    OnConnectedEvent(ipcName);
            }
            catch (Exception error)
            {
                System.Diagnostics.Debug.WriteLine(
                    string.Format("error msg is {0}, DTid = {1}",
                    error.Message, id));
            }

        }

        /// <summary>
        /// 向客户端发送数据的函数
        /// </summary>
        public void ServerWriteEvent()
        {
            try
            {
                if (OnServerWriteEvent != null)
                {
                    System.Diagnostics.Debug.WriteLine(
                        string.Format("OnServerWriteEvent is not null, DTid = {0}",
                        id));
                    OnServerWriteEvent();
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(
                       string.Format("OnServerWriteEvent is null, DTid = {0}",
                       id));
                }
            }
            catch (Exception error)
            {
                System.Diagnostics.Debug.WriteLine(
                    string.Format("error msg is {0}, DTid = {1}",
                    error.Message, id));
            }
        }

        /// <summary>
        /// 触发客户端写入数据事件的函数
        /// </summary>
        public void ClientWriteEvent()
        {
            // Unlike the connect and server-write methods, this one has no catch, so an exception
            // from a handler reaches whoever called it, including a remote caller.
            if (OnClientWriteEvent != null)
                OnClientWriteEvent();
        }

        /// <summary>
        /// 从服务端发送客户端关闭的函数
        /// </summary>
        public void ClientDisconnectEvent(string ipcName)
        {
            if (OnDisconnectedEvent != null)
                OnDisconnectedEvent(ipcName);
        }

        /// <summary>
        /// 返回数据区是否可以写入数据到客户端，Writeflag为true时表示客户端数据已经读完
        /// </summary>
        public bool Writeflag
        {
            get
            {
                // An empty string set through Write also reads as free, so an empty message cannot
                // be told apart from no message at all.
                if (InformationStr == string.Empty)
                    return true;
                else
                    return false;
            }
        }

        public string Write
        {
            set
            {
                InformationStr = string.Empty;
                InformationStr = value;

                System.Diagnostics.Debug.WriteLine(
                    string.Format("Write data is {0}, DTid = {1}, name is {2}",
                                    InformationStr, id, m_name));
            }
        }

        /// <summary>
        /// 返回数据缓冲区的数据，读取操作之后InformationStr被清空
        /// </summary>
        public string Read
        {
            get
            {
                // Copy then clear: the caller gets the text once and the slot is freed for the
                // next Write, so a second Read without a new Write returns an empty string.
                string temp = InformationStr;
                InformationStr = string.Empty;

                System.Diagnostics.Debug.WriteLine(
                    string.Format("Read data is {0}, DTid = {1}, name is {2}",
                                    temp, id, m_name));

                return temp;
            }
        }
    }

}
