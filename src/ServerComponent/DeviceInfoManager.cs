using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace Server.ServerComponent
{
	//硬件设备缓冲
	//key 终端设备的地址, value 数据表中的id
	class DeviceInfoManager
	{
		/// <summary>
		/// Set to null after a client failure, so that Update binds a fresh socket.
		/// </summary>
		Socket Server;
		public Dictionary<string, UInt16> Table { get; private set; }
		/// <summary>
		/// 缓冲数据来源于数据库，不做跨线程同步
		/// </summary>
		public Dictionary<UInt16, string> temp { get; private set; }
		private string IP = "127.0.0.1";
		/// <summary>
		/// Cleared by Dispose, but the loop checks it only after a client session ends.
		/// </summary>
		bool Running = true;
		public DeviceInfoManager()
		{
			Table = new Dictionary<string, ushort>();
			temp = new Dictionary<ushort, string>();
		}
		/// <summary>
		/// The table is loaded before binding, so lookups work before any UPDATE arrives.
		/// </summary>
		public void Initialize()
		{
			LoadTable();
			Server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			Server.Bind(new IPEndPoint(IPAddress.Parse(IP), 9002));
		}
        /// <summary>
        /// 监听Web端对数据库的操作，当受到操作指令时，同步软件设备状态数据
        /// </summary>
        public void Update()
		{
			byte[] data = new byte[6];
			Running = true;
			while (Running)
			{
				if(Server == null)
				{
					Server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					Server.Bind(new IPEndPoint(IPAddress.Parse(IP), 9002));
				}
				Server.Listen(1);
				Socket client = Server.Accept();
				while (client != null && client.Connected)
				{
					try
					{
						Console.WriteLine("Updating....");
						// Only six-byte reads are parsed; any other non-zero length is ignored.
						int len = client.Receive(data, data.Length, SocketFlags.None);
						if (len == data.Length)
						{
							string command = Encoding.Default.GetString(data);
							if (command.Equals("UPDATE"))//同步信息
							{
								LoadTable();
							}
						}
						if (len == 0)
						{
							throw new Exception("DeviceManager disconnected");
						}
						Console.WriteLine("Update done");
					}
					catch (Exception e)
					{
						Console.WriteLine(e.Message);
						client.Dispose();
						Server.Dispose();
						Server = null;
						break;
					}
				}
			}

		}
		public void LoadTable()
		{
			String connStr = "Data Source=127.0.0.1;Initial Catalog=DeviceInfo;User Id=sa;Password=<password>";
			using SqlConnection connection = new SqlConnection(connStr);
			connection.Open();
			SqlDataAdapter adapter = new SqlDataAdapter(new SqlCommand("select * from Info", connection));
			DataSet set = new DataSet();
			adapter.Fill(set);
			DataTable tableResult = set.Tables[0];
			//整表替换，读取方不会看到清空或填充一半的表
			Dictionary<string, UInt16> table = new Dictionary<string, UInt16>();
			foreach (DataRow dr in tableResult.Rows)
			{
				// Column 1 becomes the key and column 0 the id. A duplicate name makes Add throw,
				// which leaves the previous Table in place.
				table.Add(dr.ItemArray[1].ToString(), (UInt16)((int)dr.ItemArray[0]));
			}
			Table = table;
			connection.Close();
			connection.Dispose();
		}
		public UInt16 GetIdByName(string name)
		{
			// Throws KeyNotFoundException for a name that is not in the cache.
			return Table[name];
		}
		public string GetNameById(UInt16 id)
		{
			return "";
		}
		public string GetTable()
		{
			string data = "";
			foreach (KeyValuePair<string, UInt16> info in Table)
			{
				// Names are grouped by id, so {a:1, b:1, c:2} yields "1:a:b;2:c;".
				if (temp.ContainsKey(info.Value))
				{
					temp[info.Value] += ":" + info.Key;
				}
				else
				{
					temp.Add(info.Value, info.Key);
				}
			}
			//整合
			foreach (KeyValuePair<UInt16, string> info in temp)
			{
				data += info.Key + ":" + info.Value + ";";
			}
			// Clearing the map lets the next call start empty.
			temp.Clear();
			return data;
		}
		public void Dispose()
		{
			Running = false;
			if (Server != null)
			{
				if (Server.Connected)
				{
					Server.Disconnect(false);
				}
				// Update stops only after its current Accept and client session return.
				Server.Dispose();
			}
		}
	}
}
