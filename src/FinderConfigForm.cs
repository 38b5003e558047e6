/*
 * Shows one found device's name, addresses, Wi-Fi SSID and addressing mode in a dialog, lets the
 * user change them, and turns the result into a single XML element. The constructor fills the
 * controls from the table entry and keeps the MAC aside, since no control shows it. It then wires
 * the DHCP handler and runs it once. OK and Cancel close the dialog through their DialogResult
 * values, and XML is read while the controls still exist, as the tests read it before disposal.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace ModbusCommanderWattsOn2Plugin
{
	/// <summary>
	/// Edits the network settings of one device the finder found. XML holds the result, which the
	/// finder sends to the device.
	/// </summary>
	public class FinderConfigForm : Form
	{
		/// <summary>
		/// Copied from the entry in the constructor and written only as the mac attribute, so the
		/// user can never change which device the XML addresses.
		/// </summary>
		private string mac;

		internal TextBox nameTextBox;

		internal RadioButton dhcpRadioButton;

		internal RadioButton staticRadioButton;

		internal TextBox ipTextBox;

		internal TextBox subnetMaskTextBox;

		internal TextBox defaultGatewayTextBox;

		internal TextBox primaryDnsTextBox;

		internal TextBox secondaryDnsTextBox;

		internal ComboBox ssidComboBox;

		internal Button okButton;

		internal Button cancelButton;

		private Label nameLabel;

		private Label ipLabel;

		private Label subnetMaskLabel;

		private Label defaultGatewayLabel;

		private Label primaryDnsLabel;

		private Label secondaryDnsLabel;

		private Label ssidLabel;

		private IContainer components = null;

		public FinderConfigForm(FinderForm.FinderTableEntry info)
		{
			InitializeComponent();
			mac = info.MAC;
			nameTextBox.Text = info.Name;
			ipTextBox.Text = info.IP;
			subnetMaskTextBox.Text = info.SM;
			defaultGatewayTextBox.Text = info.DG;
			primaryDnsTextBox.Text = info.DNS1;
			secondaryDnsTextBox.Text = info.DNS2;
			// A device without scan results leaves the list empty, but an SSID can still be typed,
			// because the combo box uses the DropDown style.
			if (info.WifiScanResults != null)
			{
				foreach (FinderForm.WifiNetwork network in info.WifiScanResults)
				{
					ssidComboBox.Items.Add(network.SSID);
				}
			}
			// With the DropDown style the text keeps a saved SSID even when the scan did not list
			// it.
			ssidComboBox.Text = info.SSID;
			// Any other value, including null or "dhcp" in lower case, selects static.
			if (info.IPConfig == "DHCP")
			{
				dhcpRadioButton.Checked = true;
			}
			else
			{
				staticRadioButton.Checked = true;
			}
			// The Checked assignments above ran before this handler was attached, so it is called
			// once by hand to set the address boxes' enabled state for the initial choice.
			dhcpRadioButton.CheckedChanged += DhcpRadioButton_CheckedChanged;
			DhcpRadioButton_CheckedChanged(this, new EventArgs());
		}

		/// <summary>
		/// The device configuration as one "device-configuration" element, without an XML
		/// declaration.
		/// </summary>
		public string XML
		{
			get
			{
				// XmlWriter escapes element text, so a name of "Main & <1>" comes out as "Main
				// &amp; &lt;1&gt;", as a test checks.
				StringWriter text = new StringWriter();
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.OmitXmlDeclaration = true;
				using (XmlWriter writer = XmlWriter.Create(text, settings))
				{
					writer.WriteStartElement("device-configuration");
					writer.WriteAttributeString("mac", mac);
					writer.WriteAttributeString("dynamic", dhcpRadioButton.Checked ? "true" : "false");
					writer.WriteElementString("name", nameTextBox.Text);
					writer.WriteElementString("ip", ipTextBox.Text);
					writer.WriteElementString("subnet-mask", subnetMaskTextBox.Text);
					writer.WriteElementString("default-gateway", defaultGatewayTextBox.Text);
					writer.WriteElementString("primary-dns-server", primaryDnsTextBox.Text);
					writer.WriteElementString("secondary-dns-server", secondaryDnsTextBox.Text);
					writer.WriteElementString("wifi-ssid", ssidComboBox.Text);
					writer.WriteEndElement();
				}
				// The writer was disposed at the end of the using block, which flushes the closing
				// tag into the StringWriter; reading the text inside the block could miss buffered
				// output.
				return text.ToString();
			}
		}

		/// <summary>
		/// The address boxes can be edited only while the static configuration is picked. Their
		/// values are sent either way.
		/// </summary>
		private void DhcpRadioButton_CheckedChanged(object sender, EventArgs e)
		{
			// Also runs when Static is picked, because unchecking the DHCP button raises
			// CheckedChanged as well.
			bool manual = !dhcpRadioButton.Checked;
			ipTextBox.Enabled = manual;
			subnetMaskTextBox.Enabled = manual;
			defaultGatewayTextBox.Enabled = manual;
			primaryDnsTextBox.Enabled = manual;
			secondaryDnsTextBox.Enabled = manual;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.nameLabel = new System.Windows.Forms.Label();
			this.nameTextBox = new System.Windows.Forms.TextBox();
			this.dhcpRadioButton = new System.Windows.Forms.RadioButton();
			this.staticRadioButton = new System.Windows.Forms.RadioButton();
			this.ipLabel = new System.Windows.Forms.Label();
			this.ipTextBox = new System.Windows.Forms.TextBox();
			this.subnetMaskLabel = new System.Windows.Forms.Label();
			this.subnetMaskTextBox = new System.Windows.Forms.TextBox();
			this.defaultGatewayLabel = new System.Windows.Forms.Label();
			this.defaultGatewayTextBox = new System.Windows.Forms.TextBox();
			this.primaryDnsLabel = new System.Windows.Forms.Label();
			this.primaryDnsTextBox = new System.Windows.Forms.TextBox();
			this.secondaryDnsLabel = new System.Windows.Forms.Label();
			this.secondaryDnsTextBox = new System.Windows.Forms.TextBox();
			this.ssidLabel = new System.Windows.Forms.Label();
			this.ssidComboBox = new System.Windows.Forms.ComboBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// nameLabel
			// 
			this.nameLabel.AutoSize = true;
			this.nameLabel.Location = new System.Drawing.Point(12, 15);
			this.nameLabel.Name = "nameLabel";
			this.nameLabel.Size = new System.Drawing.Size(38, 13);
			this.nameLabel.TabIndex = 0;
			this.nameLabel.Text = "Name:";
			// 
			// nameTextBox
			// 
			this.nameTextBox.Location = new System.Drawing.Point(150, 12);
			this.nameTextBox.Name = "nameTextBox";
			this.nameTextBox.Size = new System.Drawing.Size(172, 20);
			this.nameTextBox.TabIndex = 1;
			// 
			// dhcpRadioButton
			// 
			this.dhcpRadioButton.AutoSize = true;
			this.dhcpRadioButton.Location = new System.Drawing.Point(15, 42);
			this.dhcpRadioButton.Name = "dhcpRadioButton";
			this.dhcpRadioButton.Size = new System.Drawing.Size(217, 17);
			this.dhcpRadioButton.TabIndex = 2;
			this.dhcpRadioButton.TabStop = true;
			this.dhcpRadioButton.Text = "Obtain an IP address automatically (DHCP)";
			this.dhcpRadioButton.UseVisualStyleBackColor = true;
			// 
			// staticRadioButton
			// 
			this.staticRadioButton.AutoSize = true;
			this.staticRadioButton.Location = new System.Drawing.Point(15, 65);
			this.staticRadioButton.Name = "staticRadioButton";
			this.staticRadioButton.Size = new System.Drawing.Size(196, 17);
			this.staticRadioButton.TabIndex = 3;
			this.staticRadioButton.TabStop = true;
			this.staticRadioButton.Text = "Use the following IP address (static)";
			this.staticRadioButton.UseVisualStyleBackColor = true;
			// 
			// ipLabel
			// 
			this.ipLabel.AutoSize = true;
			this.ipLabel.Location = new System.Drawing.Point(12, 94);
			this.ipLabel.Name = "ipLabel";
			this.ipLabel.Size = new System.Drawing.Size(61, 13);
			this.ipLabel.TabIndex = 4;
			this.ipLabel.Text = "IP address:";
			// 
			// ipTextBox
			// 
			this.ipTextBox.Location = new System.Drawing.Point(150, 91);
			this.ipTextBox.Name = "ipTextBox";
			this.ipTextBox.Size = new System.Drawing.Size(172, 20);
			this.ipTextBox.TabIndex = 5;
			// 
			// subnetMaskLabel
			// 
			this.subnetMaskLabel.AutoSize = true;
			this.subnetMaskLabel.Location = new System.Drawing.Point(12, 120);
			this.subnetMaskLabel.Name = "subnetMaskLabel";
			this.subnetMaskLabel.Size = new System.Drawing.Size(72, 13);
			this.subnetMaskLabel.TabIndex = 6;
			this.subnetMaskLabel.Text = "Subnet mask:";
			// 
			// subnetMaskTextBox
			// 
			this.subnetMaskTextBox.Location = new System.Drawing.Point(150, 117);
			this.subnetMaskTextBox.Name = "subnetMaskTextBox";
			this.subnetMaskTextBox.Size = new System.Drawing.Size(172, 20);
			this.subnetMaskTextBox.TabIndex = 7;
			// 
			// defaultGatewayLabel
			// 
			this.defaultGatewayLabel.AutoSize = true;
			this.defaultGatewayLabel.Location = new System.Drawing.Point(12, 146);
			this.defaultGatewayLabel.Name = "defaultGatewayLabel";
			this.defaultGatewayLabel.Size = new System.Drawing.Size(89, 13);
			this.defaultGatewayLabel.TabIndex = 8;
			this.defaultGatewayLabel.Text = "Default gateway:";
			// 
			// defaultGatewayTextBox
			// 
			this.defaultGatewayTextBox.Location = new System.Drawing.Point(150, 143);
			this.defaultGatewayTextBox.Name = "defaultGatewayTextBox";
			this.defaultGatewayTextBox.Size = new System.Drawing.Size(172, 20);
			this.defaultGatewayTextBox.TabIndex = 9;
			// 
			// primaryDnsLabel
			// 
			this.primaryDnsLabel.AutoSize = true;
			this.primaryDnsLabel.Location = new System.Drawing.Point(12, 172);
			this.primaryDnsLabel.Name = "primaryDnsLabel";
			this.primaryDnsLabel.Size = new System.Drawing.Size(106, 13);
			this.primaryDnsLabel.TabIndex = 10;
			this.primaryDnsLabel.Text = "Primary DNS server:";
			// 
			// primaryDnsTextBox
			// 
			this.primaryDnsTextBox.Location = new System.Drawing.Point(150, 169);
			this.primaryDnsTextBox.Name = "primaryDnsTextBox";
			this.primaryDnsTextBox.Size = new System.Drawing.Size(172, 20);
			this.primaryDnsTextBox.TabIndex = 11;
			// 
			// secondaryDnsLabel
			// 
			this.secondaryDnsLabel.AutoSize = true;
			this.secondaryDnsLabel.Location = new System.Drawing.Point(12, 198);
			this.secondaryDnsLabel.Name = "secondaryDnsLabel";
			this.secondaryDnsLabel.Size = new System.Drawing.Size(123, 13);
			this.secondaryDnsLabel.TabIndex = 12;
			this.secondaryDnsLabel.Text = "Secondary DNS server:";
			// 
			// secondaryDnsTextBox
			// 
			this.secondaryDnsTextBox.Location = new System.Drawing.Point(150, 195);
			this.secondaryDnsTextBox.Name = "secondaryDnsTextBox";
			this.secondaryDnsTextBox.Size = new System.Drawing.Size(172, 20);
			this.secondaryDnsTextBox.TabIndex = 13;
			// 
			// ssidLabel
			// 
			this.ssidLabel.AutoSize = true;
			this.ssidLabel.Location = new System.Drawing.Point(12, 224);
			this.ssidLabel.Name = "ssidLabel";
			this.ssidLabel.Size = new System.Drawing.Size(72, 13);
			this.ssidLabel.TabIndex = 14;
			this.ssidLabel.Text = "Wi-Fi SSID:";
			// 
			// ssidComboBox
			// 
			this.ssidComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
			this.ssidComboBox.Location = new System.Drawing.Point(150, 221);
			this.ssidComboBox.Name = "ssidComboBox";
			this.ssidComboBox.Size = new System.Drawing.Size(172, 21);
			this.ssidComboBox.TabIndex = 15;
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(166, 256);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 16;
			this.okButton.Text = "OK";
			this.okButton.UseVisualStyleBackColor = true;
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(247, 256);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 17;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// FinderConfigForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(334, 291);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.ssidComboBox);
			this.Controls.Add(this.ssidLabel);
			this.Controls.Add(this.secondaryDnsTextBox);
			this.Controls.Add(this.secondaryDnsLabel);
			this.Controls.Add(this.primaryDnsTextBox);
			this.Controls.Add(this.primaryDnsLabel);
			this.Controls.Add(this.defaultGatewayTextBox);
			this.Controls.Add(this.defaultGatewayLabel);
			this.Controls.Add(this.subnetMaskTextBox);
			this.Controls.Add(this.subnetMaskLabel);
			this.Controls.Add(this.ipTextBox);
			this.Controls.Add(this.ipLabel);
			this.Controls.Add(this.staticRadioButton);
			this.Controls.Add(this.dhcpRadioButton);
			this.Controls.Add(this.nameTextBox);
			this.Controls.Add(this.nameLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FinderConfigForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Configure Device";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
