// A stand-in for a Fenvatec network device, for tries and tests of the device finder. It answers
// the finder's UDP messages on port 30139.
//
// Run it ONLY inside a network namespace that holds nothing but loopback, as in
//   unshare -n sh -c 'ip link set lo up && mono NetworkDevice.exe device1.xml 127.0.0.2'
//
// Usage: NetworkDevice.exe REPLY-FILE ADDRESS
//   REPLY-FILE  holds the <device-configuration mac="..." ...>...</device-configuration> reply
//   ADDRESS     the device's loopback address, such as 127.0.0.2
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace NetworkDevice
{
	public static class Program
	{
		private const int Port = 30139;

		/// <summary>
		/// The child elements that a configuration from the finder may change.
		/// </summary>
		private static readonly string[] ConfigurableElements = new string[]
		{
			"name",
			"ip",
			"subnet-mask",
			"default-gateway",
			"primary-dns-server",
			"secondary-dns-server",
			"wifi-ssid"
		};

		public static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("Usage: NetworkDevice.exe REPLY-FILE ADDRESS");
				return 2;
			}
			string replyFile = args[0];
			IPAddress address = IPAddress.Parse(args[1]);
			if (address.AddressFamily != AddressFamily.InterNetwork || !IPAddress.IsLoopback(address))
			{
				Console.Error.WriteLine(address + " is not an IPv4 loopback address");
				return 2;
			}
			string mac = LoadReply(replyFile).DocumentElement.GetAttribute("mac");
			Socket unicast = Open(new IPEndPoint(address, Port), false);
			// On Linux a socket bound to a broadcast address receives the broadcasts sent to it.
			// ReuseAddress lets several devices bind them at once.
			Socket broadcast = Open(new IPEndPoint(IPAddress.Broadcast, Port), true);
			Socket loopbackBroadcast = Open(new IPEndPoint(IPAddress.Parse("127.255.255.255"), Port), true);
			Console.WriteLine("Device " + mac + " listening on " + address + ":" + Port + ", replying with " + replyFile);
			byte[] buffer = new byte[65536];
			while (true)
			{
				List<Socket> ready = new List<Socket>();
				ready.Add(unicast);
				ready.Add(broadcast);
				ready.Add(loopbackBroadcast);
				Socket.Select(ready, null, null, -1);
				foreach (Socket socket in ready)
				{
					try
					{
						EndPoint asker = new IPEndPoint(IPAddress.Any, 0);
						int size = socket.ReceiveFrom(buffer, ref asker);
						string answer = Handle(buffer, size, replyFile, address);
						// Answers always leave from the device's own address.
						if (answer != null)
						{
							unicast.SendTo(Encoding.UTF8.GetBytes(answer + "\0"), asker);
						}
					}
					catch (SocketException e)
					{
						Console.Error.WriteLine(address + ": " + e.Message);
					}
				}
			}
		}

		private static Socket Open(IPEndPoint endPoint, bool reuse)
		{
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			if (reuse)
			{
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			}
			socket.Bind(endPoint);
			return socket;
		}

		private static XmlDocument LoadReply(string replyFile)
		{
			XmlDocument reply = new XmlDocument();
			reply.XmlResolver = null;
			reply.Load(replyFile);
			return reply;
		}

		/// <summary>
		/// Returns the answer to one datagram, without its zero byte, or null for none.
		/// </summary>
		private static string Handle(byte[] buffer, int size, string replyFile, IPAddress address)
		{
			if (size > 0 && buffer[size - 1] == 0)
			{
				size--;
			}
			XmlDocument message = new XmlDocument();
			message.XmlResolver = null;
			try
			{
				message.LoadXml(Encoding.UTF8.GetString(buffer, 0, size));
			}
			catch (XmlException e)
			{
				Console.WriteLine(address + ": unreadable datagram: " + e.Message);
				XmlDocument error = new XmlDocument();
				error.AppendChild(error.CreateElement("error")).InnerText = e.Message;
				return error.OuterXml;
			}
			XmlElement root = message.DocumentElement;
			if (root.Name == "find")
			{
				return File.ReadAllText(replyFile);
			}
			if (root.Name == "blink")
			{
				Console.WriteLine(address + ": blink");
				return null;
			}
			if (root.Name == "device-configuration")
			{
				XmlDocument reply = LoadReply(replyFile);
				if (!string.Equals(root.GetAttribute("mac"), reply.DocumentElement.GetAttribute("mac"), StringComparison.OrdinalIgnoreCase))
				{
					return null;
				}
				Apply(root, reply.DocumentElement);
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.OmitXmlDeclaration = true;
				settings.Indent = true;
				settings.IndentChars = "\t";
				settings.Encoding = new UTF8Encoding(false);
				using (XmlWriter writer = XmlWriter.Create(replyFile, settings))
				{
					reply.Save(writer);
				}
				Console.WriteLine(address + ": applied " + root.OuterXml);
				return "<acknowledged/>";
			}
			return null;
		}

		/// <summary>
		/// Copies the "dynamic" attribute and the configurable elements of a configuration into the
		/// reply. Other elements of the reply, such as device, firmware and wifi-scan, stay. An
		/// element already in the reply keeps its attributes, such as the interface of ip, and takes
		/// the new text. This is a stand-in: a changed ip is only written to the reply, the device
		/// keeps its socket on ADDRESS, where the finder's next find reaches it.
		/// </summary>
		private static void Apply(XmlElement configuration, XmlElement reply)
		{
			if (configuration.HasAttribute("dynamic"))
			{
				reply.SetAttribute("dynamic", configuration.GetAttribute("dynamic"));
			}
			foreach (string name in ConfigurableElements)
			{
				XmlElement given = configuration[name];
				if (given == null)
				{
					continue;
				}
				XmlElement existing = reply[name];
				if (existing == null)
				{
					existing = reply.OwnerDocument.CreateElement(name);
					reply.AppendChild(existing);
				}
				existing.InnerText = given.InnerText;
			}
		}
	}
}
