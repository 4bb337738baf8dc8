/*
 * Wraps a TCP listener that serves one client at a time through blocking send and receive. The
 * constructor binds and listens, and Accept must run before Send or Receive, or both throw.
 * Receive reads once into a shared 1024-byte buffer and hands it to the callback on the caller's
 * thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
namespace Server.ServerComponent
{
	public delegate void ReceivedDel(byte[] msg, int len);
	class Server : IConnectable
	{
		Socket ServerSocket;
		Socket ClientSocket;
		/// <summary>
		/// This buffer is reused on every Receive, so only the first len bytes are new.
		/// </summary>
		byte[] Buffer = new byte[1024];
		public Server(string ipAddr, int port)
		{
			ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			ServerSocket.Bind(new IPEndPoint(IPAddress.Parse(ipAddr), port));
			ServerSocket.Listen(1);
		}
		public void Accept()
		{
			ClientSocket = ServerSocket.Accept();
		}
		public bool IsOnline()
		{
			if (ClientSocket == null)
			{
				return false;
			}
			return ClientSocket.Connected;
		}
		public void Send(byte[] cmd, int len)
		{
			if (ClientSocket == null)
			{
				throw new Exception("客户端未被初始化");
			}
			if (!ClientSocket.Connected)
			{
				throw new Exception("客户端未连接");
			}
			try
			{
				ClientSocket.Send(cmd, 0, len, SocketFlags.None);
			}
			catch (Exception e)
			{
				throw e;
			}
		}
		public void Receive(ReceivedDel continuation)
		{
			if (ClientSocket == null)
			{
				throw new Exception("客户端未被初始化");
			}
			if (!ClientSocket.Connected)
			{
				throw new Exception("客户端未连接");
			}
			try
			{
				int len = ClientSocket.Receive(Buffer);
				// len is 0 when the peer closes, and callers treat that as a disconnect.
				continuation(Buffer, len);
			}
			catch (Exception e)
			{
				throw e;
			}
		}
		public void Dispose()
		{
			if (ServerSocket != null)
			{
				ServerSocket.Dispose();
			}
			if (ClientSocket != null)
			{
				// Both sockets are disposed, so a new Server must be constructed before the next
				// connection.
				ClientSocket.Dispose();
			}
		}
	}
}
