/*
 * Integration tests that seed a temporary SQLite file, start a Python stub over it on port 1433,
 * start the server, and then talk to the server over raw TCP on ports 9000 to 9003. ServerFixture
 * does the setup once and shares it with every test in ServerTests. It also provides socket
 * helpers. Tests run one at a time because the assembly attribute turns off parallelization. Rows
 * inserted by one test stay in the database for the tests after it.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace Server.Tests
{
	//整个测试过程共用一个数据库替身和一个服务端进程
	public class ServerFixture : IDisposable
	{
		/// <summary>
		/// Four directory levels above the test output folder; used to find the schema script and
		/// as the stub's working directory.
		/// </summary>
		static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
		/// <summary>
		/// GetTempFileName creates an empty file, which SQLite opens as a new database.
		/// </summary>
		readonly string Db = Path.GetTempFileName();
		readonly Process stub, app;
		public ServerFixture()
		{
			Execute(File.ReadAllText(Path.Combine(Root, "src/DeviceInfo.sql")));
			// Placeholders repeat: $0 binds device 1 to both lamp and lamp2, and 258 gets fan,
			// giving three rows.
			Execute("insert into Info values ($0, $1), ($0, $2), ($3, $4)", 1, "lamp", "lamp2", 258, "fan");
			stub = Start("python3", "stubs/sqlserver.py " + Db, Root);
			// Opening and closing one connection just waits, through Connect's retries, until the
			// stub is listening.
			Connect(1433).Dispose();
			// The loop after this polls REQCNT up to 50 times until the low count byte becomes
			// nonzero.
			app = Start("dotnet", "Server.dll", AppContext.BaseDirectory);
			//等待设备表加载完成
			for (int i = 0; i < 50 && Ask("REQCNT", 5)[2] == 0; i++) ;
		}
		static Process Start(string file, string arguments, string folder)
		{
			// Output is redirected and read asynchronously so the child processes' logs are
			// consumed instead of piling up in the pipes.
			var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
			Process process = Process.Start(info);
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return process;
		}
		SqliteConnection Open()
		{
			// Pooling is off so disposing a connection really closes the file, which lets Dispose
			// delete it.
			var connection = new SqliteConnection("Data Source=" + Db + ";Pooling=False");
			connection.Open();
			return connection;
		}
		//扮演Web端，直接操作数据库文件
		public void Execute(string sql, params object[] values)
		{
			using (SqliteConnection connection = Open())
			{
				var command = new SqliteCommand(sql, connection);
				for (int i = 0; i < values.Length; i++)
				{
					// Each argument binds to $ plus its index, so SQL refers to arguments by
					// position.
					command.Parameters.AddWithValue("$" + i, values[i]);
				}
				command.ExecuteNonQuery();
			}
		}
		public List<string> Names()
		{
			var names = new List<string>();
			using (SqliteConnection connection = Open())
			{
				var reader = new SqliteCommand("select name from Info", connection).ExecuteReader();
				while (reader.Read())
				{
					names.Add(reader.GetString(0));
				}
			}
			return names;
		}
		//服务端每个客户端断开后才重新监听，所以稍等并重试
		public static Socket Connect(int port)
		{
			// Sleeps before every attempt. On the 51st failure (i == 50) the filter is false and
			// the SocketException escapes.
			for (int i = 0; ; i++)
			{
				Thread.Sleep(200);
				// Receive throws after 5 s instead of hanging when the server sends too little.
				var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
				try
				{
					socket.Connect("127.0.0.1", port);
					return socket;
				}
				catch (SocketException) when (i < 50)
				{
					socket.Dispose();
				}
			}
		}
		//读到length个字节或对方断开为止
		public static byte[] Read(Socket socket, int length)
		{
			byte[] data = new byte[length];
			for (int n = 0, got; n < length; n += got)
			{
				if ((got = socket.Receive(data, n, length - n, SocketFlags.None)) == 0)
				{
					// A short array makes the later Assert.Equal fail and show what actually
					// arrived.
					return data.Take(n).ToArray();
				}
			}
			return data;
		}
		public static byte[] Ask(string request, int length)
		{
			using (Socket socket = Connect(9003))
			{
				socket.Send(Encoding.ASCII.GetBytes(request));
				return Read(socket, length);
			}
		}
		public void Dispose()
		{
			app.Kill(true);
			stub.Kill(true);
			File.Delete(Db);
		}
	}

	public class ServerTests : IClassFixture<ServerFixture>
	{
		readonly ServerFixture fixture;
		public ServerTests(ServerFixture fixture)
		{
			this.fixture = fixture;
		}

		[Fact]
		public void DeviceCount()
		{
			int count = fixture.Names().Count;
			// With the three seeded rows this is ff 00 03 ff ff: the count is big-endian in bytes
			// 1 and 2.
			Assert.Equal(new byte[] { 0xff, (byte)(count >> 8), (byte)count, 0xff, 0xff }, ServerFixture.Ask("REQCNT", 5));
		}

		[Fact]
		public void DeviceNames()
		{
			// Each name is 0, a length byte, then the name's bytes. The length uses the character
			// count, which matches the byte count only for ASCII names.
			byte[] expected = fixture.Names().SelectMany(name => new byte[] { 0, (byte)name.Length }.Concat(Encoding.UTF8.GetBytes(name))).ToArray();
			Assert.Equal(expected, ServerFixture.Ask("ERQNME", expected.Length));
		}

		//设备信息发送完后由服务端断开连接
		[Fact]
		public void DeviceTable()
		{
			// Asks for 4096 bytes and relies on the server closing the connection to end Read
			// early.
			Assert.StartsWith("1:lamp:lamp2;258:fan;", Encoding.UTF8.GetString(ServerFixture.Ask("REQALL", 4096)));
		}

		[Fact]
		public void UpdateReloadsTable()
		{
			fixture.Execute("insert into Info values ($0, $1)", 3, "pump");
			using (Socket web = ServerFixture.Connect(9002))
			{
				web.Send(Encoding.ASCII.GetBytes("UPDATE"));
				// The pause gives the server time to reload the table before the connection closes
				// and REQALL is sent.
				Thread.Sleep(500);
			}
			Assert.EndsWith(";3:pump;", Encoding.UTF8.GetString(ServerFixture.Ask("REQALL", 4096)));
		}

		//连接网关和用户，等服务端接受后再通信
		static void WithPeers(Action<Socket, Socket> talk)
		{
			using (Socket gateway = ServerFixture.Connect(9000))
			using (Socket user = ServerFixture.Connect(9001))
			{
				Thread.Sleep(300);
				talk(gateway, user);
			}
		}

		static byte[] Message(byte type, string name)
		{
			// Byte 0 is the total length, 4 plus the name. For "fan" it is 7, followed by the type
			// byte, then 7, 0 and the name.
			return new byte[] { (byte)(4 + name.Length), type, 7, 0 }.Concat(Encoding.UTF8.GetBytes(name)).ToArray();
		}

		[Fact]
		public void GatewayToUser()
		{
			WithPeers((gateway, user) =>
			{
				gateway.Send(new byte[] { 1, 2, 3, 4, 5 });
				Assert.Equal(new byte[] { 4, 1, 4, 5 }, ServerFixture.Read(user, 4));
			});
		}

		//用户刚断开时网关发来的数据不应使网关断开；两者相差极短，多试几次
		[Fact]
		public void GatewayStaysWhenUserDrops()
		{
			using (Socket gateway = ServerFixture.Connect(9000))
			{
				for (int i = 0; i < 30; i++)
				{
					using (Socket user = ServerFixture.Connect(9001))
					{
						Thread.Sleep(50);
						// A zero linger timeout makes disposal reset the connection, so the user
						// drops abruptly while gateway data is in flight.
						user.LingerState = new LingerOption(true, 0);
						gateway.Send(new byte[] { 1, 2, 3, 4, 5 });
					}
				}
				using (Socket user = ServerFixture.Connect(9001))
				{
					Thread.Sleep(300);
					gateway.Send(new byte[] { 1, 2, 3, 4, 5 });
					Assert.Equal(new byte[] { 4, 1, 4, 5 }, ServerFixture.Read(user, 4));
				}
			}
		}

		[Fact]
		public void UserToGateway()
		{
			WithPeers((gateway, user) =>
			{
				user.Send(Message(0xff, "fan"));
				// The gateway expects fan's id 258 as bytes 1 and 2 (258 >> 8 = 1, 258 & 0xff =
				// 2).
				Assert.Equal(new byte[] { 0xff, 7, 1, 2, 0 }, ServerFixture.Read(gateway, 5));
			});
		}

		//第二个字节不是0xff的用户消息不转发给网关
		[Fact]
		public void UserMessageWithoutFfSendsNothing()
		{
			WithPeers((gateway, user) =>
			{
				user.Send(Message(0, "fan"));
				Thread.Sleep(300);
				user.Send(Message(0xff, "lamp"));
				Thread.Sleep(300);
				// Exactly 5 bytes means the type-0 message produced nothing. Those 5 bytes carry
				// lamp's id 1 as 0, 1.
				Assert.Equal(5, gateway.Available);
				Assert.Equal(new byte[] { 0xff, 7, 0, 1, 0 }, ServerFixture.Read(gateway, 5));
			});
		}

		//掉线的网关和用户由之后连接的新设备替代
		[Fact]
		public void DroppedPeersAreReplaced()
		{
			// Both peers close immediately, so the server is left holding dead sockets that the
			// reused tests must replace.
			ServerFixture.Connect(9000).Dispose();
			ServerFixture.Connect(9001).Dispose();
			GatewayToUser();
			UserToGateway();
		}
	}
}
