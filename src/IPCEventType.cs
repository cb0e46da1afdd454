namespace DALMEVEX
{
    /// <summary>
    /// IPC事件类型，放入ThreadParam.eventType时转换为int
    /// </summary>
    public enum IPCEventType
    {
        /// <summary>
        /// These values go into ThreadParam.eventType as int, so reordering the members changes
        /// what is stored.
        /// </summary>
        E_UnknowEvent = 0,      //自定义事件为0
        E_ConnectSevEvent,      //客户端连入服务端
        E_ReceiveCltEvent,      //服务端收到客户端数据
        E_ReceiveSevEvent,      //客户端收到服务端数据
        E_DisconnectEvent       //客户端断开连接
    }
}
