/*
 * Finds devices on the local IPv4 networks over UDP port 30139 and lists them in a grid, where the
 * user can copy a device's MAC or IP, open it in a browser, connect to it, make it blink or
 * reconfigure it. The constructor binds one FinderClient per IPv4 unicast address, sends find
 * requests to the all-ones broadcast and to each subnet broadcast, and then starts a timer that
 * polls every socket for replies. Each reply is parsed as XML. A device-configuration reply
 * becomes a FinderTableEntry stored in a row's Tag, while an acknowledged or error reply prompts a
 * unicast find to the sender. The menu and keyboard handlers read the selected row's Tag and reuse
 * the socket that received that device's reply. Sockets are closed and the timer is disposed when
 * the form closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using ModbusCommander;

namespace ModbusCommanderWattsOn2Plugin
{
	public class FinderForm : Form
	{
		/// <summary>
		/// Pairs a UDP socket bound to one local IPv4 address with that address's subnet broadcast
		/// endpoint, so requests and replies go through the interface on which a device answered.
		/// </summary>
		public class FinderClient
		{
			public UdpClient UDP;
			public UnicastIPAddressInformation AddressInfo;
			public IPEndPoint BroadcastAddress;

			public FinderClient(UnicastIPAddressInformation info)
			{
				AddressInfo = info;
				BroadcastAddress = new IPEndPoint(GetBroadcastAddress(info.Address, info.IPv4Mask), 30139);
				UDP = new UdpClient(new IPEndPoint(info.Address, 30139));
				// Sends to broadcast addresses fail unless broadcasting is enabled on the socket.
				UDP.EnableBroadcast = true;
			}
		}

		/// <summary>
		/// Holds one network from a device's wifi-scan list, with RSSI parsed from that element's
		/// rssi attribute.
		/// </summary>
		public struct WifiNetwork
		{
			public string SSID;
			public int RSSI;

			public WifiNetwork(string ssid, int rssi)
			{
				SSID = ssid;
				RSSI = rssi;
			}
		}

		/// <summary>
		/// Holds everything parsed from one device-configuration reply and is kept as the grid
		/// row's Tag; because it is a struct, each cast from Tag yields a separate copy.
		/// </summary>
		public struct FinderTableEntry
		{
			/// <summary>
			/// Placeholder for required fields that are missing from a reply; each such field also
			/// sets Error.
			/// </summary>
			public static string UNKNOWN = "(Unknown)";

			public string Device;

			public string Name;

			public string IPConfig;

			public string IP;

			public string SM;

			public string DG;

			public string DNS1;

			public string DNS2;

			public string SSID;

			public string Firmware;

			public string Interface;

			public string MAC;

			public string CloudID;

			/// <summary>
			/// Timer_Tick never leaves this null: it is an empty list when the reply has no
			/// wifi-scan element.
			/// </summary>
			public List<WifiNetwork> WifiScanResults;

			/// <summary>
			/// The socket that received this device's reply; blink and configuration messages are
			/// later sent through it.
			/// </summary>
			public FinderClient RespondingClient;

			/// <summary>
			/// Non-empty when a required element or attribute was missing; it is shown as the row's
			/// ErrorText and makes ConfigureButton_Click refuse the entry.
			/// </summary>
			public string Error;

			/// <summary>
			/// The order must match the grid's column order, because SetValues and Rows.Add fill
			/// cells by position.
			/// </summary>
			public string[] ToFieldArray()
			{
				return new string[7]
				{
					Device,
					Name,
					Interface,
					IPConfig,
					IP,
					MAC,
					Firmware
				};
			}
		}

		private ModbusCommanderApi api;

		/// <summary>
		/// Filled only in the constructor with the addresses that could be bound, and emptied when
		/// the form closes.
		/// </summary>
		private List<FinderClient> udpClients = new List<FinderClient>();

		/// <summary>
		/// Limited broadcast endpoint, used both for discovery and for sending new configurations.
		/// </summary>
		private IPEndPoint universalBroadcast = new IPEndPoint(IPAddress.Parse("255.255.255.255"), 30139);

		private ContextMenuStrip contextMenu;

		private ToolStripMenuItem copyMacButton;

		private ToolStripMenuItem copyIpButton;

		private ToolStripMenuItem identifyButton;

		private ToolStripMenuItem openBrowserButton;

		private ToolStripMenuItem connectButton;

		private ToolStripMenuItem configureButton;

		private Button findButton;

		private Button clearButton;

		private DataGridView table;

		private StatusStrip statusStrip1;

		private ToolStripStatusLabel statusBar;

		private DataGridViewTextBoxColumn deviceColumn;

		private DataGridViewTextBoxColumn nameColumn;

		private DataGridViewTextBoxColumn Interface;

		private DataGridViewTextBoxColumn ipConfigColumn;

		private DataGridViewTextBoxColumn ipColumn;

		private DataGridViewTextBoxColumn macColumn;

		private DataGridViewTextBoxColumn Firmware;

		private Label label1;

		private Label label2;

		/// <summary>
		/// Payload of every discovery request sent by find.
		/// </summary>
		private byte[] findCommand = new byte[8]
		{
			60,
			102,
			105,
			110,
			100,
			47,
			62,
			0
		};

		/// <summary>
		/// Payload sent unicast to a device by IdentifyButton_Click.
		/// </summary>
		private byte[] blinkCommand = new byte[9]
		{
			60,
			98,
			108,
			105,
			110,
			107,
			47,
			62,
			0
		};

		/// <summary>
		/// Polls the sockets every 50 ms right after a find and every 250 ms once a tick has run.
		/// </summary>
		private Timer timer = new Timer();

		/// <summary>
		/// Ensures api.AddWindow is called only once, on the first tick.
		/// </summary>
		private bool added = false;

		private IContainer components = null;

		public FinderForm(ModbusCommanderApi api)
		{
			InitializeComponent();
			contextMenu = new ContextMenuStrip();
			identifyButton = (ToolStripMenuItem)contextMenu.Items.Add("Identify (Blink &LED)");
			contextMenu.Items.Add("-");
			copyMacButton = (ToolStripMenuItem)contextMenu.Items.Add("&Copy MAC");
			copyIpButton = (ToolStripMenuItem)contextMenu.Items.Add("Copy &IP");
			openBrowserButton = (ToolStripMenuItem)contextMenu.Items.Add("Open &Browser");
			contextMenu.Items.Add("-");
			connectButton = (ToolStripMenuItem)contextMenu.Items.Add("Connec&t");
			configureButton = (ToolStripMenuItem)contextMenu.Items.Add("Co&nfigure");
			copyMacButton.ShortcutKeys = (Keys.C | Keys.Control);
			copyIpButton.ShortcutKeys = (Keys.I | Keys.Control);
			openBrowserButton.ShortcutKeys = (Keys.B | Keys.Control);
			connectButton.ShortcutKeys = (Keys.T | Keys.Control);
			configureButton.ShortcutKeys = (Keys.N | Keys.Control);
			identifyButton.Click += IdentifyButton_Click;
			copyMacButton.Click += CopyMacButton_Click;
			copyIpButton.Click += CopyIpButton_Click;
			openBrowserButton.Click += OpenBrowserButton_Click;
			connectButton.Click += ConnectButton_Click;
			configureButton.Click += ConfigureButton_Click;
			table.MouseClick += Table_MouseClick;
			table.MouseDoubleClick += Table_MouseDoubleClick;
			// Only IPv4 addresses are used, because the broadcast address is computed from an IPv4
			// mask.
			NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
			foreach (NetworkInterface networkInterface in networkInterfaces)
			{
				IPInterfaceProperties properties = networkInterface.GetIPProperties();
				foreach (UnicastIPAddressInformation addressInfo in properties.UnicastAddresses)
				{
					if (addressInfo.Address.AddressFamily != AddressFamily.InterNetwork)
					{
						continue;
					}
					try
					{
						FinderClient client = new FinderClient(addressInfo);
						udpClients.Add(client);
					}
					catch (SocketException e)
					{
						// A port already in use is recognised by the message prefix, and
						// AddressNotAvailable is ignored silently. Each SetStatus overwrites the
						// previous message, so only the last failure stays visible.
						if (e.Message.StartsWith("Only one usage"))
						{
							SetStatus("Another program is already using " + addressInfo.Address.ToString() + ":30139; unable to broadcast to this address");
						}
						else if (e.SocketErrorCode != SocketError.AddressNotAvailable)
						{
							SetStatus(addressInfo.Address + ":30139: " + e.Message);
						}
					}
					catch (Exception ex)
					{
						SetStatus(addressInfo.Address + ":30139: " + ex.Message);
					}
				}
			}
			// api must be assigned before the direct Timer_Tick call below, because that call
			// registers the window through api.AddWindow.
			this.api = api;
			base.FormClosed += FinderForm_FormClosed;
			// The first find and one direct tick run before the timer starts; the 50 ms interval
			// then picks up early replies quickly.
			findButton_Click(this, new EventArgs());
			Timer_Tick(this, new EventArgs());
			timer.Interval = 50;
			timer.Tick += Timer_Tick;
			timer.Start();
		}

		/// <summary>
		/// KeyPreview, set in InitializeComponent, lets the form see these keys before the grid
		/// does. Each shortcut acts only when a row is selected; any other key goes to the base
		/// handler.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Control && e.KeyCode == Keys.C && table.SelectedRows.Count > 0)
			{
				CopyMacButton_Click(this, new EventArgs());
			}
			else if (e.Control && e.KeyCode == Keys.I && table.SelectedRows.Count > 0)
			{
				CopyIpButton_Click(this, new EventArgs());
			}
			else if (e.Control && e.KeyCode == Keys.B && table.SelectedRows.Count > 0)
			{
				OpenBrowserButton_Click(this, new EventArgs());
			}
			else if (e.Control && e.KeyCode == Keys.T && table.SelectedRows.Count > 0)
			{
				ConnectButton_Click(this, new EventArgs());
			}
			else if (e.Control && e.KeyCode == Keys.N && table.SelectedRows.Count > 0)
			{
				ConfigureButton_Click(this, new EventArgs());
			}
			else
			{
				base.OnKeyDown(e);
			}
		}

		private void Table_MouseClick(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				// HitTest gives a negative index for headers or empty space, so the menu opens
				// only over a real row.
				int rowIndex = table.HitTest(e.X, e.Y).RowIndex;
				if (rowIndex >= 0)
				{
					FinderTableEntry info = (FinderTableEntry)table.Rows[rowIndex].Tag;
					table.Rows[rowIndex].Selected = true;
					// Identify is disabled when the device name contains "etnet", compared
					// case-insensitively.
					identifyButton.Enabled = !info.Device.ToLowerInvariant().Contains("etnet");
					contextMenu.Show(table, new Point(e.X, e.Y));
				}
			}
		}

		private void Table_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			int rowIndex = table.HitTest(e.X, e.Y).RowIndex;
			if (rowIndex >= 0)
			{
				table.Rows[rowIndex].Selected = true;
				ConfigureButton_Click(sender, new EventArgs());
			}
		}

		/// <summary>
		/// Opens FinderConfigForm for the selected entry and broadcasts the resulting XML as UTF-8
		/// followed by a zero byte. The row is removed afterwards, and a later reply from the
		/// device adds a new row.
		/// </summary>
		private void ConfigureButton_Click(object sender, EventArgs e)
		{
			if (table.SelectedRows.Count <= 0)
			{
				return;
			}
			FinderTableEntry info = (FinderTableEntry)table.SelectedRows[0].Tag;
			// The selected row's index is read before the dialog opens, so the row removed
			// afterwards is the one that was configured.
			int rowIndex = table.SelectedRows[0].Index;
			if (info.Error != null && info.Error != "")
			{
				MessageBox.Show("The device responded with an unexpected or incomplete response; its configuration cannot be changed this way. Try clicking \"Find\" again, and see if that resolves the problem.", "Problem", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
			FinderConfigForm form = new FinderConfigForm(info);
			if (DialogResult.Cancel == form.ShowDialog())
			{
				return;
			}
			string s = form.XML;
			byte[] buf = new byte[2048];
			int size;
			// The buffer grows until it holds the encoded text and the zero terminator written at
			// buf[size].
			while (Encoding.UTF8.GetByteCount(s) >= buf.Length)
			{
				buf = new byte[buf.Length * 2];
			}
			size = Encoding.UTF8.GetBytes(s, 0, s.Length, buf, 0);
			buf[size] = 0;
			// The message goes to the limited broadcast rather than to the device's IP, through
			// the socket that received its reply.
			info.RespondingClient.UDP.Send(buf, size + 1, universalBroadcast);
			table.Rows.RemoveAt(rowIndex);
		}

		private void ConnectButton_Click(object sender, EventArgs e)
		{
			if (table.SelectedRows.Count > 0)
			{
				FinderTableEntry info = (FinderTableEntry)table.SelectedRows[0].Tag;
				// Switches the host application's Modbus settings to TCP at the device's IP, port
				// 502, Modbus address 1.
				SettingsChangedEventArgs changes = new SettingsChangedEventArgs("ModbusAddress", 1, "IP", info.IP, "TcpPort", 502, "CommMode", SettingsFile.CommunicationMode.TCP);
				api.ReloadModbusSettings(changes);
			}
		}

		/// <summary>
		/// Parsing the IP before opening the browser means an unparsable IP only shows its error in
		/// the status bar.
		/// </summary>
		private void OpenBrowserButton_Click(object sender, EventArgs ev)
		{
			foreach (DataGridViewRow row in table.SelectedRows)
			{
				FinderTableEntry info = (FinderTableEntry)row.Tag;
				try
				{
					IPAddress address = IPAddress.Parse(info.IP);
					Process.Start("http://" + address.ToString());
				}
				catch (Exception e)
				{
					SetStatus(e.Message);
				}
			}
		}

		/// <summary>
		/// The grid's MultiSelect is false, so at most one row is selected and at most one value
		/// lands on the clipboard.
		/// </summary>
		private void CopyIpButton_Click(object sender, EventArgs e)
		{
			foreach (DataGridViewRow selectedRow in table.SelectedRows)
			{
				FinderTableEntry item = (FinderTableEntry)selectedRow.Tag;
				Clipboard.SetText(item.IP);
			}
		}

		private void CopyMacButton_Click(object sender, EventArgs e)
		{
			foreach (DataGridViewRow selectedRow in table.SelectedRows)
			{
				FinderTableEntry item = (FinderTableEntry)selectedRow.Tag;
				Clipboard.SetText(item.MAC);
			}
		}

		/// <summary>
		/// Sends the payload unicast to the device's reported IP. An exception ends the loop and is
		/// only written to standard error.
		/// </summary>
		private void IdentifyButton_Click(object sender, EventArgs ev)
		{
			try
			{
				foreach (DataGridViewRow row in table.SelectedRows)
				{
					FinderTableEntry info = (FinderTableEntry)row.Tag;
					info.RespondingClient.UDP.Send(blinkCommand, blinkCommand.Length, new IPEndPoint(IPAddress.Parse(info.IP), 30139));
				}
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
			}
		}

		private void SetStatus(string message)
		{
			statusBar.Text = message;
		}

		/// <summary>
		/// Closing the sockets releases port 30139 on each bound address.
		/// </summary>
		private void FinderForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			foreach (FinderClient client in udpClients)
			{
				client.UDP.Close();
			}
			udpClients.Clear();
			timer.Dispose();
		}

		/// <summary>
		/// Drains each socket without blocking by receiving only while data is available. An
		/// acknowledged or error reply causes a unicast find back to the sender on port 30139, and
		/// any other root except device-configuration is ignored.
		/// </summary>
		private void Timer_Tick(object sender, EventArgs ev)
		{
			foreach (FinderClient client in udpClients)
			{
				while (client.UDP.Available > 0)
				{
					IPEndPoint ep = null;
					try
					{
						byte[] data = client.UDP.Receive(ref ep);
						// Drops the datagram's final byte before parsing. An empty datagram gives
						// a length of -1, which throws and is handled by the catch below.
						MemoryStream stream = new MemoryStream(data, 0, data.Length - 1, writable: false);
						XmlDocument xml = new XmlDocument();
						// With the resolver set to null, loading never fetches external resources.
						xml.XmlResolver = null;
						xml.Load(stream);
						XmlElement root = xml.DocumentElement;
						if (root.Name == "acknowledged")
						{
							find(client, new IPEndPoint(ep.Address, 30139));
							continue;
						}
						if (root.Name == "error")
						{
							SetStatus("Error received from " + ep.ToString() + ": " + root.InnerText);
							find(client, new IPEndPoint(ep.Address, 30139));
							continue;
						}
						if (root.Name != "device-configuration")
						{
							continue;
						}
						FinderTableEntry info = default(FinderTableEntry);
						if (root.HasAttribute("mac"))
						{
							info.MAC = root.Attributes["mac"].Value.ToUpperInvariant();
						}
						else
						{
							info.MAC = FinderTableEntry.UNKNOWN;
							info.Error = "Invalid response received";
						}
						if (root.HasAttribute("cloud-id"))
						{
							info.CloudID = root.Attributes["cloud-id"].Value.ToUpperInvariant();
						}
						else
						{
							info.CloudID = null;
						}
						if (root.HasAttribute("dynamic"))
						{
							info.IPConfig = ((root.Attributes["dynamic"].Value == "true") ? "DHCP" : "Static");
						}
						else
						{
							info.IPConfig = "Static";
						}
						if (root["device"] != null)
						{
							info.Device = root["device"].InnerText;
						}
						else
						{
							info.Device = FinderTableEntry.UNKNOWN;
							info.Error = "Invalid response received";
						}
						if (root["name"] != null)
						{
							info.Name = root["name"].InnerText;
						}
						else
						{
							info.Name = info.Device;
						}
						if (root["subnet-mask"] != null)
						{
							info.SM = root["subnet-mask"].InnerText;
						}
						else
						{
							info.SM = FinderTableEntry.UNKNOWN;
							info.Error = "Invalid response received";
						}
						if (root["default-gateway"] != null)
						{
							info.DG = root["default-gateway"].InnerText;
						}
						else
						{
							info.DG = FinderTableEntry.UNKNOWN;
							info.Error = "Invalid response received";
						}
						if (root["primary-dns-server"] != null)
						{
							info.DNS1 = root["primary-dns-server"].InnerText;
						}
						else
						{
							info.DNS1 = FinderTableEntry.UNKNOWN;
							info.Error = "Invalid response received";
						}
						if (root["secondary-dns-server"] != null)
						{
							info.DNS2 = root["secondary-dns-server"].InnerText;
						}
						else
						{
							info.DNS2 = "0.0.0.0";
						}
						if (root["wifi-ssid"] != null)
						{
							info.SSID = root["wifi-ssid"].InnerText;
						}
						else
						{
							info.SSID = "";
						}
						if (root["wifi-scan"] != null)
						{
							info.WifiScanResults = new List<WifiNetwork>(7);
							foreach (XmlNode node in root["wifi-scan"].ChildNodes)
							{
								if (node.NodeType != XmlNodeType.Element)
								{
									continue;
								}
								XmlElement element = (XmlElement)node;
								try
								{
									// An element without an rssi attribute, or with a non-integer
									// one, is skipped silently.
									info.WifiScanResults.Add(new WifiNetwork(element.InnerText, int.Parse(element.Attributes["rssi"].Value)));
								}
								catch
								{
								}
							}
						}
						else
						{
							info.WifiScanResults = new List<WifiNetwork>(0);
						}
						// The interface attribute maps ethernet to "Ethernet" and wifi to "Wi-Fi";
						// other values are title-cased under en-US, so "cellular" becomes
						// "Cellular". Without the attribute the interface is "Ethernet".
						if (root["ip"] != null && root["ip"].HasAttribute("interface"))
						{
							string interfaceName = root["ip"].Attributes["interface"].InnerText;
							if (interfaceName.ToLowerInvariant() == "ethernet")
							{
								info.Interface = "Ethernet";
							}
							else if (interfaceName.ToLowerInvariant() == "wifi")
							{
								info.Interface = "Wi-Fi";
							}
							else
							{
								info.Interface = new CultureInfo("en-us", useUserOverride: false).TextInfo.ToTitleCase(interfaceName);
							}
						}
						else
						{
							info.Interface = "Ethernet";
						}
						if (root["ip"] != null)
						{
							info.IP = root["ip"].InnerText;
						}
						else
						{
							// Without an ip element, the datagram's source address is used.
							info.IP = ep.Address.ToString();
						}
						if (root["firmware"] != null)
						{
							info.Firmware = "v" + root["firmware"].InnerText;
						}
						else
						{
							info.Firmware = "";
						}
						info.RespondingClient = client;
						// The first existing row that SameDevice matches is updated in place;
						// otherwise a new row is added.
						bool updated = false;
						foreach (DataGridViewRow row in table.Rows)
						{
							if (SameDevice((FinderTableEntry)row.Tag, info))
							{
								updated = true;
								row.SetValues(info.ToFieldArray());
								row.Tag = info;
								// A complete reply clears the error of an earlier incomplete one.
								if (info.Error != null && info.Error != "")
								{
									row.ErrorText = info.Error;
								}
								else
								{
									row.ErrorText = "";
								}
								break;
							}
						}
						if (!updated)
						{
							int index = table.Rows.Add(info.ToFieldArray());
							table.Rows[index].Tag = info;
							if (info.Error != null && info.Error != "")
							{
								table.Rows[index].ErrorText = info.Error;
							}
						}
					}
					catch (Exception e)
					{
						// ep stays null when Receive itself failed, and then no status is shown.
						if (ep != null)
						{
							SetStatus("Problem parsing response from " + ep.ToString() + ": " + e.Message);
						}
					}
				}
			}
			// Slows polling after each pass; findButton_Click resets the interval to 50 ms.
			timer.Interval = 250;
			if (!added)
			{
				added = true;
				api.AddWindow(this);
			}
		}

		/// <summary>
		/// Two entries match when their MACs are equal or their IPs are equal. If neither is equal,
		/// they match only when both have cloud IDs and those IDs are equal; for example, a
		/// different MAC with the same IP counts as the same device.
		/// </summary>
		private bool SameDevice(FinderTableEntry e1, FinderTableEntry e2)
		{
			if (e1.MAC != e2.MAC && e1.IP != e2.IP)
			{
				if (e1.CloudID != null && e2.CloudID != null)
				{
					return e1.CloudID == e2.CloudID;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// A send error is written to standard error, so one failing socket does not stop the other
		/// sends.
		/// </summary>
		private void find(FinderClient client, IPEndPoint ep)
		{
			try
			{
				client.UDP.Send(findCommand, findCommand.Length, ep);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
			}
		}

		/// <summary>
		/// Each client sends to both the limited and the subnet broadcast, so a device may answer
		/// twice; SameDevice merges the duplicate replies into one row.
		/// </summary>
		private void findButton_Click(object sender, EventArgs ev)
		{
			foreach (FinderClient client in udpClients)
			{
				find(client, universalBroadcast);
				find(client, client.BroadcastAddress);
			}
			timer.Interval = 50;
		}

		/// <summary>
		/// Only the grid is cleared, so replies still arriving add rows again.
		/// </summary>
		private void clearButton_Click(object sender, EventArgs e)
		{
			table.Rows.Clear();
		}

		private static IPAddress GetBroadcastAddress(IPAddress address, IPAddress mask)
		{
			uint network = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
			uint netmask = BitConverter.ToUInt32(mask.GetAddressBytes(), 0);
			uint broadcast = network | ~netmask;
			return new IPAddress(BitConverter.GetBytes(broadcast));
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The column order set here is the order that ToFieldArray must follow. The Interface and
		/// Firmware columns have no DataPropertyName, and the cells are filled by position through
		/// SetValues and Rows.Add.
		/// </summary>
		private void InitializeComponent()
		{
			this.findButton = new System.Windows.Forms.Button();
			this.clearButton = new System.Windows.Forms.Button();
			this.table = new System.Windows.Forms.DataGridView();
			this.deviceColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.nameColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.Interface = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.ipConfigColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.ipColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.macColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.Firmware = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.statusBar = new System.Windows.Forms.ToolStripStatusLabel();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)this.table).BeginInit();
			this.statusStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// findButton
			// 
			this.findButton.Location = new System.Drawing.Point(12, 12);
			this.findButton.Name = "findButton";
			this.findButton.Size = new System.Drawing.Size(75, 23);
			this.findButton.TabIndex = 0;
			this.findButton.Text = "Find";
			this.findButton.UseVisualStyleBackColor = true;
			this.findButton.Click += new System.EventHandler(this.findButton_Click);
			// 
			// clearButton
			// 
			this.clearButton.Location = new System.Drawing.Point(93, 12);
			this.clearButton.Name = "clearButton";
			this.clearButton.Size = new System.Drawing.Size(75, 23);
			this.clearButton.TabIndex = 1;
			this.clearButton.Text = "Clear";
			this.clearButton.UseVisualStyleBackColor = true;
			this.clearButton.Click += new System.EventHandler(this.clearButton_Click);
			// 
			// table
			// 
			this.table.AllowUserToAddRows = false;
			this.table.AllowUserToDeleteRows = false;
			this.table.AllowUserToResizeRows = false;
			this.table.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.table.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
			this.table.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
			this.table.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.deviceColumn,
            this.nameColumn,
            this.Interface,
            this.ipConfigColumn,
            this.ipColumn,
            this.macColumn,
            this.Firmware});
			this.table.Location = new System.Drawing.Point(13, 48);
			this.table.MultiSelect = false;
			this.table.Name = "table";
			this.table.ReadOnly = true;
			this.table.RowHeadersVisible = false;
			this.table.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.table.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.table.ShowEditingIcon = false;
			this.table.Size = new System.Drawing.Size(638, 189);
			this.table.TabIndex = 2;
			// 
			// deviceColumn
			// 
			this.deviceColumn.DataPropertyName = "Device";
			this.deviceColumn.FillWeight = 12F;
			this.deviceColumn.HeaderText = "Device";
			this.deviceColumn.Name = "deviceColumn";
			this.deviceColumn.ReadOnly = true;
			// 
			// nameColumn
			// 
			this.nameColumn.DataPropertyName = "Name";
			this.nameColumn.FillWeight = 22F;
			this.nameColumn.HeaderText = "Name";
			this.nameColumn.Name = "nameColumn";
			this.nameColumn.ReadOnly = true;
			// 
			// Interface
			// 
			this.Interface.FillWeight = 10F;
			this.Interface.HeaderText = "Interface";
			this.Interface.Name = "Interface";
			this.Interface.ReadOnly = true;
			// 
			// ipConfigColumn
			// 
			this.ipConfigColumn.DataPropertyName = "IPConfig";
			this.ipConfigColumn.FillWeight = 9F;
			this.ipConfigColumn.HeaderText = "IP Config";
			this.ipConfigColumn.Name = "ipConfigColumn";
			this.ipConfigColumn.ReadOnly = true;
			// 
			// ipColumn
			// 
			this.ipColumn.DataPropertyName = "IP";
			this.ipColumn.FillWeight = 16F;
			this.ipColumn.HeaderText = "IP";
			this.ipColumn.Name = "ipColumn";
			this.ipColumn.ReadOnly = true;
			// 
			// macColumn
			// 
			this.macColumn.DataPropertyName = "MAC";
			this.macColumn.FillWeight = 20F;
			this.macColumn.HeaderText = "MAC";
			this.macColumn.Name = "macColumn";
			this.macColumn.ReadOnly = true;
			// 
			// Firmware
			// 
			this.Firmware.FillWeight = 11F;
			this.Firmware.HeaderText = "Firmware";
			this.Firmware.Name = "Firmware";
			this.Firmware.ReadOnly = true;
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusBar});
			this.statusStrip1.Location = new System.Drawing.Point(0, 240);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(663, 22);
			this.statusStrip1.TabIndex = 3;
			this.statusStrip1.Text = "statusStrip1";
			// 
			// statusBar
			// 
			this.statusBar.Name = "statusBar";
			this.statusBar.Size = new System.Drawing.Size(0, 17);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(336, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(315, 13);
			this.label1.TabIndex = 4;
			this.label1.Text = "This tool attempts to find Fenvatec devices on the local area network,";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(351, 22);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(300, 13);
			this.label2.TabIndex = 5;
			this.label2.Text = "connected with Ethernet or Wi-Fi. It cannot find serial devices.";
			// 
			// FinderForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(663, 262);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.table);
			this.Controls.Add(this.clearButton);
			this.Controls.Add(this.findButton);
			this.KeyPreview = true;
			this.Name = "FinderForm";
			this.ShowIcon = false;
			this.Text = "Fenvatec Network Device Finder";
			((System.ComponentModel.ISupportInitialize)(this.table)).EndInit();
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
