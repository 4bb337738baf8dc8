/*
 * Declares the accept, send, receive and dispose operations that Server implements.
 */
namespace Server.ServerComponent
{
    interface IConnectable
    {
        void Accept();
        void Send(byte[] cmd, int len);
        void Receive(ReceivedDel continuation);
        void Dispose();
    }
}
