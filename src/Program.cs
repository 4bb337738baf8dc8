/*
 * Runs a device-control server built from three worker threads and one query listener, all bound
 * to the configured IpAddr. The gateway thread listens on port 9000 and forwards each gateway
 * report to the user connection as a 4-byte frame. The user thread listens on port 9001 and turns
 * user commands into 5-byte gateway requests, looking device ids up by name. The device-manager
 * thread builds the name-to-id cache, and the port 9003 listener answers six-byte text queries
 * from it. The static fields are shared across these threads, and each loop rebuilds its socket
 * after any failure.
 */
using Server.ServerComponent;
using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
namespace Server
{
	//服务端
	internal class Program
	{
		/// <summary>
		/// Set by UserService and read by GateWayService; it is null while the user side is
		/// reconnecting.
		/// </summary>
		static Server.ServerComponent.Server user;
		/// <summary>
		/// Set by GateWayService and read by UserService; it is null while the gateway side is
		/// reconnecting.
		/// </summary>
		static Server.ServerComponent.Server gateway;
		/// <summary>
		/// Null until DeviceManageService runs, so REQCNT reports 0 during that window.
		/// </summary>
		static DeviceInfoManager manager;
		private static void Main(string[] args)
		{
			//启动以下三个线程
            (new System.Threading.Thread(GateWayService)).Start();
            (new System.Threading.Thread(UserService)).Start();
            (new System.Threading.Thread(DeviceManageService)).Start();

			//监听端口
            (new System.Threading.Thread(delegate ()
            {
                // Every query is exactly six bytes; a shorter read matches neither branch, and the
                // next Receive overwrites from index 0.
                byte[] reqBytes = new byte[6];
                byte[] data = new byte[256];

				while (true)
				{
					// A new listening socket is made for each client session; the catch disposes
					// it, so the next iteration can bind port 9003 again.
					Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					//从配置文件中读取ip和端口
					server.Bind(new IPEndPoint(IPAddress.Parse(GetConfig("IpAddr")), 9003));
					server.Listen(1);

					Socket client = server.Accept();
					while (client != null && client.Connected)
					{
						try
						{
							int len = client.Receive(reqBytes, reqBytes.Length, SocketFlags.None);
							if (len == 0)
							{
								// A zero-length read means the peer closed, and throwing routes
								// the session into the shared cleanup in the catch.
								client.Dispose();
								throw new Exception("客户端请求断开连接");
							}

							else if (len == reqBytes.Length)
							{
								string req = Encoding.Default.GetString(reqBytes);
								UInt16 count = manager == null ? (UInt16)0 : (UInt16)manager.Table.Count;
								//客户端或上线时发送 REQCNT
								if (req.Equals("REQCNT"))
								{
									Console.WriteLine("Reveice REQCNT from client");
                                    //将终端设备个数同步到ui
									data[0] = 0xff;
									// The count is sent big-endian between 0xff markers, so 300
									// becomes ff 01 2c ff ff.
									data[1] = (byte)(count >> 8);
									data[2] = (byte)(count);
									data[3] = 0xff;
									data[4] = 0xff;
									client.Send(data, 5, SocketFlags.None);
								}

								//ui加载时需要终端设备名称
								if (req.Equals("ERQNME"))
								{
									Console.WriteLine("Reveice ERQNME from client");
									//将数据库中的数据一条一条反馈给ui
									int length = 0;
									foreach(var item in manager.Table)
									{
										// Each name goes out as its own frame: a 0, one length
										// byte, then the encoded name. Names longer than 254 bytes
										// do not fit after the two header bytes in data.
										byte[] bytes = Encoding.Default.GetBytes(item.Key);
										length = bytes.Length;
										data[0] = 0;
										data[1] = (byte)(length); 
										bytes.CopyTo(data, 2);
										client.Send(data, 2 + length, SocketFlags.None);
									}
								}

								//终端列表刷新时需要刷新终端设备信息
								if (req.Equals("REQALL"))
								{
									Console.WriteLine("Reveice REQALL from client");
									// The reply has the form "id:name[:name...];" for every id, as
									// GetTable builds it, and is followed by a deliberate
									// disconnect.
									byte[] content = Encoding.Default.GetBytes(manager.GetTable());
									//发送剩余设备信息
									client.Send(content, content.Length, SocketFlags.None);
									client.Dispose();
									throw new Exception("已向客户端发送终端设备信息，现断开连接");
								}
							}
						}
						catch(Exception e)
						{
							// Every session end, including the normal close after REQALL, passes
							// through here.
							Console.WriteLine(e.Message);
							client.Dispose();
							server.Dispose();
							break;
						}
					}
				}
            })).Start();
		}

        private static void DeviceManageService()
		{
			manager = new DeviceInfoManager();
			manager.Initialize();
			// Update blocks in its accept loop forever, so it runs on the thread pool and this
			// thread ends.
			Task.Run(manager.Update);
		}

        private static void GateWayService()
		{
			byte[] buffer = new byte[255];
			while (true)
			{
				Console.WriteLine("初始化网关服务");
				//开启网关服务
				gateway = new Server.ServerComponent.Server(GetConfig("IpAddr"), 9000);

				Console.WriteLine("等待网关设备连接");
				//同步网关中的硬件设备
				gateway.Accept();
				Console.WriteLine("网关设备已连接");
				while (true)
				{
					try
					{
						// Receive blocks for one read and runs the callback on this thread, so an
						// exception thrown in the callback reaches the catch below.
						gateway.Receive(
						(byte[] msg, int len) =>
						{
							if (len == 0)
							{
								throw new Exception("网关掉线");
							}
							Console.WriteLine(string.Format("从网关收到{0}个字节的数据", len));

							if (user != null && user.IsOnline() && manager != null)
							{
								Console.WriteLine("接收到来自网关的数据");
								// The frame sent to the user is [4, msg[0], msg[3], msg[4]].
								buffer[0] = 4;//数据总长度
                                buffer[1] = msg[0];//软件设备状态
                                buffer[2] = msg[3];//终端设备状态
                                buffer[3] = msg[4];//终端设备状态
								//用户掉线由用户服务重新初始化，网关连接保持
								try
								{
									// Send failures toward the user are swallowed here, so a user
									// dropout never tears down the gateway session.
									user.Send(buffer, 4);
									Console.WriteLine("数据已发送给客户端，长度为" + buffer[0].ToString());
								}
								catch (Exception e)
								{
									Console.WriteLine(e.Message);
								}
							}
						});
					}
					catch (Exception e)
					{
						Console.WriteLine(e.Message);
						Console.WriteLine("重新初始化...");
						gateway.Dispose();
						gateway = null;
						break;
					}
				}
			}
		}

		/// <summary>
		/// 用户服务
		/// </summary>
		private static void UserService()
		{
			//创建发送缓冲
			byte[] buffer = new byte[5];
			while (true)
			{
				Console.WriteLine("初始化用户服务");
				// A new listener is bound on port 9001 for each user session.
				user = new Server.ServerComponent.Server(GetConfig("IpAddr"), 9001);
				Console.WriteLine("等待用户连接");
				//同步网关中的用户
				user.Accept();
				Console.WriteLine("用户设备已连接");
				//等待指令...
				while (true)
				{
					try
					{
						user.Receive(
						(byte[] msg, int len) =>
						{
							if (len == 0)
							{
								throw new Exception("用户掉线");
							}
							Console.WriteLine(string.Format("从用户收到{0}个字节的数据", len));
							// Commands that arrive while the gateway is offline or the cache is
							// not yet built are dropped.
							if (gateway != null && gateway.IsOnline() && manager != null)
							{
								//反映到ui上的是终端设备的开关状态
								if (msg[1] == 0xff)
								{
									//未知设备名或网关发送失败只放弃本次请求
									try
									{
										// msg[0] is the total frame length and the name starts at
										// index 4, so msg[0] = 9 gives a 5-byte UTF-8 name.
										string deviceName = Encoding.UTF8.GetString(msg, 4, msg[0] - 4);
										// An unknown name throws from the dictionary lookup, and
										// the catch below absorbs it.
										ushort id = manager.GetIdByName(deviceName);

										buffer[0] = 0xff;//ptype
										buffer[1] = msg[2];//软件设备 id
										// The id goes out big-endian, so 0x0102 becomes bytes 01
										// 02, and the whole frame is [0xff, msg[2], 01, 02, 0].
										buffer[2] = (byte)(id >> 8);
										buffer[3] = (byte)(id);
										buffer[4] = 0;
										gateway.Send(buffer, 5);
										Console.WriteLine("请求已发送给网关");
									}
									catch (Exception e)
									{
										Console.WriteLine(e.Message);
									}
								}
                                else
								{
									Console.WriteLine("客户端请求断开连接..");
								}
							}
						});
					}
					catch (Exception e)
					{
						try
						{
							Console.WriteLine(e.Message);
							Console.WriteLine("重新初始化中..");
							// After disposal the outer loop builds a new user listener;
							// GateWayService sees null meanwhile.
							user.Dispose();
							user = null;
							break;
						}
						catch { }
					}
				}
			}
		}
		/// <summary>
		/// Every listener in this class reads the same IpAddr key from appSettings.
		/// </summary>
		private static string GetConfig(string key)
		{
			return ConfigurationManager.AppSettings.Get(key);
		}

	}
}
