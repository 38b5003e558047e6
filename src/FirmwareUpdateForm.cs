using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using ModbusCommander;
using ModbusCommander.ViewControl;

namespace ModbusCommanderWattsOn2Plugin
{
    public partial class FirmwareUpdateForm : DummyWritableModbusForm
    {
        private TextBox firmwareFileTextBox;
        private Label firmwareFileLabel;
        private Button browseButton;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private TextBox currentVersionTextBox;
        private TextBox currentDeviceTextBox;
        private Label currentVersionLabel;
        private Label currentDeviceLabel;
        private TextBox newVersionTextBox;
        private TextBox newDeviceTextBox;
        private Label newVersionLabel;
        private Label newDeviceLabel;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel statusLabel;
        private ToolStripProgressBar progressBar;
        private Button startUpdateButton;

        /// <summary>
        /// Describes a firmware image, either on the device or in a firmware file.
        /// </summary>
        public struct FirmwareInformation
        {
            public ushort formatCode;
            public ushort version;
            public uint products;
            public uint size;
            public ushort checksum;
            public ushort target;
        }

        /// <summary>
        /// The states of the update process.
        /// </summary>
        public enum State
        {
            Idle = 0,
            SettingUp = 1,
            Updating = 2,
            Restarting = 3,
        }

        /// <summary>
        /// Gets the current firmware information.
        /// </summary>
        /// <value>The current firmware information.</value>
        public FirmwareInformation CurrentFirmwareInformation { get { return currentFirmwareInformation; } }

        /// <summary>
        /// Gets the new firmware information.
        /// </summary>
        /// <value>The new firmware information.</value>
        public FirmwareInformation NewFirmwareInformation { get { return newFirmwareInformation; } }

        /// <summary>
        /// Gets or sets a value indicating whether fast mode is used.
        /// </summary>
        /// <value><c>true</c> if to use fast mode; otherwise, <c>false</c>.</value>
        public bool FastMode { get; set; }

        ModbusCommanderApi api;
        State state = State.Idle;
        FirmwareInformation currentFirmwareInformation;
        FirmwareInformation newFirmwareInformation;
        bool modbusValid = false;
        bool fileValid = false;
        /// <summary>
        /// Byte length of the image being flashed, header included.
        /// </summary>
        uint newFullSize = 0;
        bool currentModeBootloader = false; // Whether device is currently in bootloader mode.
        int newFirmwareIndex = 0;
        /// <summary>
        /// All state timeouts are measured from this time.
        /// </summary>
        DateTime lastStateChangeTime = DateTime.Now;
        int updatePosition = 0;
        string updatingDeviceName = "";
        byte[] fileBytes = null;
        /// <summary>
        /// Holds 96 registers, or 192 bytes, for one update packet, and must match
        /// updatePacketSize.
        /// </summary>
        ushort[] buffer = new ushort[96];
        ushort[] fastModeInitialSettings = null; // Used to save the baud settings while in fast mode.

        ushort[] initialCoreSettings = null; // Used to re-set WattsOn-Mark sequencer settings after the update.

        /// <summary>
        /// Gets or sets the firmware file.
        /// </summary>
        /// <value>The firmware file.</value>
        public string FirmwareFile { get { return firmwareFileTextBox.Text; } set { firmwareFileTextBox.Text = value; } }

        /// <summary>
        /// Order matters, because UpdateData reads these blocks by index.
        /// </summary>
        List<RegisterBlockDefinition> statusBlocks = new List<RegisterBlockDefinition>
        {
            new RegisterBlockDefinition(0x0800, 16, 0x03), // HW/SW Information
            new RegisterBlockDefinition(0x4000, 2, 0x03), // Model
            new RegisterBlockDefinition(0x0600, 10, 0x03), // Serial Information
            new RegisterBlockDefinition(0x0500, 64, 03), // Initial Core Settings
        };

        /// <summary>
        /// Also read by index: [0] is the status, [1] the DIP address, and [2] the core settings
        /// compared after restart.
        /// </summary>
        List<RegisterBlockDefinition> settingUpStatusBlocks = new List<RegisterBlockDefinition>
        {
            new RegisterBlockDefinition(0x608, 1, 0x03), // Status code.
            new RegisterBlockDefinition(0x81D, 1, 0x03), // Address (DIP switch).
            new RegisterBlockDefinition(0x500, 64, 03), // Restored Core Settings
        };

        /// <summary>
        /// Gets a value indicating whether this device is ready to flash.
        /// </summary>
        /// <value><c>true</c> if ready; otherwise, <c>false</c>.</value>
        public bool Ready { get { return startUpdateButton.Enabled; } }

        /// <summary>
        /// Gets the current state.
        /// </summary>
        /// <value>The current state.</value>
        public State CurrentState { get { return state; } }

        /// <summary>
        /// Represents a method that does firmware update reporting.
        /// </summary>
        public delegate void StatusUpdateHandler(object sender, string text);

        /// <summary>
        /// Occurs when the status text changes for information purposes.
        /// </summary>
        public event StatusUpdateHandler StatusUpdate;

        /// <summary>
        /// Represents a method that does firmware update reporting.
        /// </summary>
        public delegate void ProgressUpdateHandler(object sender, string text, float progress);

        /// <summary>
        /// Occurs when the progress changes for progress bar.
        /// </summary>
        public event ProgressUpdateHandler ProgressUpdate;

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareUpdateForm"/> class.
        /// </summary>
        /// <param name="api">The API.</param>
        public FirmwareUpdateForm(ModbusCommanderApi api)
        {
            this.InitializeComponent();
            this.api = api;
            this.FastMode = false;

            // This is higher priority because if we end registerBlock.Started needs to be reset or else the main program locks up.
            this.Priority = true;
        }

        /// <summary>
        /// Sets the label and passes the text on to StatusUpdate subscribers.
        /// </summary>
        void UpdateStatus(string text)
		{
			statusLabel.Text = text;
			if(StatusUpdate != null)
				StatusUpdate(this, text);
		}

		void UpdateProgress(string text, float progress)
		{
            // Shows the percentage with one decimal, as "Flashing X: 42.5%".
            statusLabel.Text = text + ": " + progress.ToString("F1") + "%";
            if (ProgressUpdate != null)
                ProgressUpdate(this, text, progress);
        }

        /// <summary>
        /// Updates the device with the register information that was written for it.
        /// </summary>
        public override void UpdateData(RegisterWrite write)
        {
            switch (state)
            {
                case State.Idle:
                    break;
                case State.SettingUp:
                    // Keeps failures of the 0x601 write out of the retry and timeout handling
                    // below, so that write alone never ends setup.
                    if (FastMode && fastModeInitialSettings != null && write.Definition.Address == 0x601)
                    {
                        // Set to not clear fast mode core settings.
                        return;
                    }
                    if (write.State == RegisterWrite.WriteState.Failed)
                    {
                        // Elapsed time counts from the last state change. Within that window each
                        // failure waits about 50 ms while still pumping window messages, and setup
                        // continues.
                        if (DateTime.Now.Subtract(lastStateChangeTime).TotalSeconds >= 20)
                        {
                            UpdateStatus("Write to device failed.");
                            state = State.Idle;
                            lastStateChangeTime = DateTime.Now;
                            return;
                        }
                        UpdateStatus("Waiting for Bootloader...");
                        for (int i = 0; i < 50; i++)
                        {
                            System.Threading.Thread.Sleep(1);
                            Application.DoEvents();
                        }
                    }
                    break;
                case State.Updating:
                    if (write.State == RegisterWrite.WriteState.Failed)
                    {
                        if (DateTime.Now.Subtract(lastStateChangeTime).TotalSeconds >= 20)
                        {
                            // Position 0 means the first packet of the image has not been
                            // acknowledged yet, while the device is erasing.
                            if (updatePosition == 0)
                            {
                                // Probably erase took longer than the timeout so we never got a reply. Move on to the next firmware block.
                                UpdateStatus("No response from " + updatingDeviceName);
                                StartUpdate(newFirmwareIndex + 1);
                            }
                            else
                            {
								UpdateStatus("Update failed: connection lost.");
								state = State.Idle;
								lastStateChangeTime = DateTime.Now;
                                progressBar.Value = 0;
                            }
                            
                            return;
                        }
                        if (updatePosition == 0)
                            UpdateStatus("Waiting for " + updatingDeviceName + " to erase...");
                        else
                            UpdateProgress("Reconnecting to " + updatingDeviceName, 100f * updatePosition / newFullSize);
                        for (int i = 0; i < 50; i++)
                        {
                            System.Threading.Thread.Sleep(1);
                            Application.DoEvents();
                        }
                        // Resends the same packet, because the position only moves on an
                        // acknowledged write.
                        SendUpdatePacket(updatePosition);
                    }
                    else if (write.State == RegisterWrite.WriteState.Submitted)
                    {
                        // A failed write resends the same position. The position is clamped so
                        // progress stops at 100%: with newFullSize 144 the first acknowledgment
                        // moves it to 192, it is clamped to 144, and the next image starts.
                        updatePosition += updatePacketSize;
                        if (updatePosition > newFullSize)
                            updatePosition = (int)newFullSize;
                        // Timeouts restart with every acknowledged packet, so the 20-second limit
                        // applies to each packet, not to the whole image.
                        lastStateChangeTime = DateTime.Now;
                        progressBar.Maximum = (int)newFullSize;
                        progressBar.Value = updatePosition;
                        UpdateProgress("Flashing " + updatingDeviceName, 100f * updatePosition / newFullSize);
                        if (updatePosition < newFullSize)
                        {
                            SendUpdatePacket(updatePosition);
                        }
                        else
                        {
                            // Moves to the next image; once past the last one, StartUpdate reboots
                            // the device.
                            StartUpdate(newFirmwareIndex + 1);
                        }
                    }
                    break;
                case State.Restarting:
                    if (write.State == RegisterWrite.WriteState.Failed)
                    {
                        if (DateTime.Now.Subtract(lastStateChangeTime).TotalSeconds >= 20)
                        {
                            UpdateStatus("Write to device failed.");
                            state = State.Idle;
                            lastStateChangeTime = DateTime.Now;
                            return;
                        }
                        UpdateStatus("Waiting for reboot...");
                        for (int i = 0; i < 50; i++)
                        {
                            System.Threading.Thread.Sleep(1);
                            Application.DoEvents();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Updates the form with the values that are read from the device.
        /// </summary>
        public override void UpdateData(DataBlockCollection data)
		{
			switch (state)
			{
				case State.Idle:
                    try
                    {
                        // Until the first status block arrives, the previous display is left as it
                        // is.
                        if (!data.ContainsData(statusBlocks[0]))
                            break;
                        ushort[] registers;
                        try
                        {
                            registers = data.GetData(statusBlocks[0]); // this also throws an exception if read fails.
                        }
                        catch { break; }
                        ushort productID = registers[0x00];
                        ushort softwareVersion = registers[0x04];
                        ushort hardwareVersion = registers[0x06];
                        // The firmware size is stored high word first: registers 0x0001 and 0x0000
                        // give 65536.
                        uint bootloaderFirmwareSize = (uint)(registers[0x08] << 16 | registers[0x09]);
                        bool bootloaderSupportsMulti = registers[0x0D] == 2;
                        if (data.ContainsData(statusBlocks[1]))
                        {
                            // It's OK if this fails.
							try
							{
								registers = data.GetData(statusBlocks[1]);
								string modelID = "";
								modelID += ((char)(registers[0x00] >> 8)).ToString();
								modelID += ((char)(registers[0x00] & 0xFF)).ToString();
								modelID += ((char)(registers[0x01] >> 8)).ToString();
								modelID += ((char)(registers[0x01] & 0xFF)).ToString();
							}
							catch { }
                        }

                        if (data.ContainsData(statusBlocks[2]))
                        {
                            // Index i of this array is register 0x0600 + i, so elements 1 to 4 are
                            // the values at 0x601 to 0x604 that ExitBootloaderMode writes back.
                            fastModeInitialSettings = data.GetData(statusBlocks[2]);
                        }
                        else
                            fastModeInitialSettings = null;

                        // Core settings are kept only when their read raised no exception;
                        // otherwise nothing is restored after the update.
                        if (data.ContainsData(statusBlocks[3]) && data.GetException(statusBlocks[3]) == null)
                        {
                            initialCoreSettings = data.GetData(statusBlocks[3]);
                        }
                        else
                            initialCoreSettings = null;

						string productString = GetDeviceString(productID);
						currentDeviceTextBox.Text = productString;
						// Versions are stored in hundredths, so 123 shows as 1.23.
						currentVersionTextBox.Text =  (softwareVersion / 100d).ToString("F2");
						modbusValid = true;
                        currentFirmwareInformation = new FirmwareInformation();
                        currentFirmwareInformation.products = productID;
                        currentFirmwareInformation.version = softwareVersion;
                        currentFirmwareInformation.size = bootloaderFirmwareSize;
                        currentFirmwareInformation.checksum = 0; // Not reported; assume fine.
                        currentFirmwareInformation.target = 0; // Not reported; assume zero.
                        currentModeBootloader = bootloaderSupportsMulti;

						// The button is enabled only while idle, with a device read, a file parsed
						// and the product bits compatible.
						startUpdateButton.Enabled = state == State.Idle && modbusValid && fileValid && Compatible(currentFirmwareInformation.products, newFirmwareInformation.products);
                    }
                    catch (Exception e)
					{
						currentDeviceTextBox.Text = "<None Detected>";
						currentVersionTextBox.Text = "";
						modbusValid = false;
						startUpdateButton.Enabled = false;
                        UpdateStatus("No device detected: " + e.Message);
                    }
					break;
				case State.SettingUp:
                    if (!data.ContainsData(settingUpStatusBlocks[0]) || data.GetException(settingUpStatusBlocks[0]) != null)
						return;
					var result = data.GetData(settingUpStatusBlocks[0]);
					// Status register 0x608 reading 2 is taken as the bootloader being up. Any
					// other value is waited on for up to 10 seconds after setup began.
					if (result[0] != 0x0002 && DateTime.Now.Subtract(lastStateChangeTime).TotalSeconds >= 10) // Timeout in 10 sec
					{
						UpdateStatus("Timed out waiting for Bootloader.");
						state = State.Idle;
						lastStateChangeTime = DateTime.Now;
					}
					else if (result[0] == 0x0002)
					{
						UpdateStatus("Initiating firmware flashing process...");
						lastStateChangeTime = DateTime.Now;
						state = State.Updating;
						StartUpdate(0);
					}
					break;
				case State.Updating:
					// Nothing to check; flashing happens in write callbacks.
					break;
				case State.Restarting:
					if (!data.ContainsData(settingUpStatusBlocks[1]) || !data.ContainsData(settingUpStatusBlocks[0]))
						return;
                    if (data.GetException(settingUpStatusBlocks[1]) != null || data.GetException(settingUpStatusBlocks[0]) != null)
                        return;
					result = data.GetData(settingUpStatusBlocks[1]);
					// With the DIP address at 0 there is no wait for a restart; the update counts
					// as complete and no settings are restored.
					if (result[0] == 0x0000) // Means it's 0.
					{
						// Cannot reboot at 0.
                        // But firmware update did work - we are no longer in Bootloader mode.
                        lastStateChangeTime = DateTime.Now;
                        state = State.Idle;
                        UpdateStatus("Firmware update complete.");
                        // Re-reads image 0 so the New Firmware fields and the button reflect the
                        // file again.
                        ReadFileMetadata();
                        MessageBox.Show(this, "The device's DIP switch is set to 0. Please set it to a non-zero value and power-cycle it to boot the new firmware.", "Address 0", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
					else
					{
						result = data.GetData(settingUpStatusBlocks[0]);
						// Status 1 is taken as the device running firmware again. Any other value
						// is waited on for up to 30 seconds after the reboot was requested.
						if (result[0] != 0x0001 && DateTime.Now.Subtract(lastStateChangeTime).TotalSeconds > 30) // Timeout in 30 sec
						{
							UpdateStatus("Timed out waiting for restart.");
							state = State.Idle;
							lastStateChangeTime = DateTime.Now;
						}
						else if (result[0] == 0x0001)
						{
							// Firmware update worked.
							lastStateChangeTime = DateTime.Now;
							state = State.Idle;
							UpdateStatus("Firmware update complete.");
                            ReadFileMetadata();
                            // Restore the writable core settings that changed during the update.
                            if (data.ContainsData(settingUpStatusBlocks[2]) && data.GetException(settingUpStatusBlocks[2]) == null && initialCoreSettings != null)
                            {
                                var sectionResult = data.GetData(settingUpStatusBlocks[2]);
                                for (int i = 0; i < initialCoreSettings.Length && i < sectionResult.Length; i++)
                                {
                                    if (initialCoreSettings[i] != sectionResult[i] && WritableSetting((ushort)(0x0500 + i)))
                                    {
                                        var write = new ModbusCommander.RegisterWrite(new RegisterBlockDefinition((ushort)(0x0500 + i), 1, 0x03), new ushort[] { initialCoreSettings[i] });
                                        if (RegisterChanged != null)
                                            RegisterChanged(this, write);
                                    }
                                }
                            }
						}
					}
					break;
			}
		}

        /// <summary>
        /// Lists the registers in the 0x0500 block that are written back after an update. Every
        /// other register keeps whatever value the new firmware holds.
        /// </summary>
        bool WritableSetting(ushort address)
        {
            switch (address)
            {
                case 0x502:
                case 0x503:
                case 0x504:
                case 0x505:
                case 0x506:
                case 0x507:
                    return true;
                case 0x50A:
                case 0x50B:
                case 0x50C:
                case 0x50D:
                case 0x50E:
                case 0x50F:
                    return true;
                case 0x517:
                case 0x518:
                case 0x519:
                case 0x51A:
                case 0x51B:
                case 0x51C:
                    return true;
                case 0x525:
                case 0x526:
                    return true;
                case 0x52B:
                case 0x52C:
                case 0x52D:
                case 0x52E:
                case 0x52F:
                case 0x530:
                    return true;
                case 0x539:
                case 0x53A:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Counts the set bits of a 32-bit value by summing in pairs, then nibbles, then bytes:
        /// 0x0B gives 3.
        /// </summary>
        static int NumberOfSetBits(int i)
        {
            // Straight from Wikipedia.
            i = i - ((i >> 1) & 0x55555555);
            i = (i & 0x33333333) + ((i >> 2) & 0x33333333);
            return (((i + (i >> 4)) & 0x0F0F0F0F) * 0x01010101) >> 24;
        }

        /// <summary>
        /// Returns a string describing the device with the given product ID.
        /// </summary>
        /// <param name="productID">The product ID.</param>
        /// <returns>System.String.</returns>
        public static string GetDeviceString(ushort productID)
		{
			if (productID == 0)
				return "Unknown";
			else
			{
				var result = new StringBuilder(20);
				for (int i = 0; i < 16; i++)
				{
					// Bit i of the product ID maps to DeviceNames key i + 1, so 0x0009 sets bits 0
					// and 3 and reads "WattsOn-Mark II / WattsOn-Mark II (DLM)". A bit without a
					// name shows its mask, as "ID 0x20".
					if ((productID & (1 << i)) != 0)
					{
						if (result.Length != 0)
							result.Append(" / ");
						
						if (DeviceNames.ContainsKey(i + 1))
						{
							result.Append(DeviceNames[i+1]);
						}
						else
						{
							result.Append("ID 0x"+ (1 << i).ToString("X"));
						}
					}
				}
				return result.ToString();
			}
		}

        /// <summary>
        /// The device names corresponding to specific device IDs.
        /// </summary>
        static Dictionary<int, string> DeviceNames = new Dictionary<int, string>
        {
            { 1, "WattsOn-Mark II" },
            { 2, "i-Spy" },
            { 3, "ETnet" },
            { 4, "WattsOn-Mark II (DLM)" },
            { 5, "ECM" },
            { 9, "MCM AC Node" },
            { 10, "MCM-V" },
            { 11, "MCM Input Node" }
        };

        /// <summary>
        /// Returns a list of register blocks the form needs to do it's work. The list is not checked for consistency.
        /// </summary>
        /// <returns>IList&lt;RegisterBlockDefinition&gt;.</returns>
        public override IList<RegisterBlockDefinition> RequiredRegisters()
		{
			// While Updating nothing is polled; progress comes only from the write callbacks.
			if (state == State.Idle)
				return statusBlocks;
			else if (state == State.SettingUp || state == State.Restarting)
				return settingUpStatusBlocks;
            else return null;
		}

        /// <summary>
        /// Handles the Click event of the browseButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void browseButton_Click(object sender, EventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "Firmware Files (*.frm)|*.frm|All Files (*.*)|*.*";
            if (DialogResult.OK != dlg.ShowDialog())
                return;
            firmwareFileTextBox.Text = dlg.FileName;
        }

        private void firmwareFileTextBox_TextChanged(object sender, EventArgs e)
        {
            ReadFileMetadata();
        }

        /// <summary>
        /// Enter bootloader mode.
        /// </summary>
        public void EnterBootloaderMode()
        {
            // If in fast mode, we need to save the baud rate, set it as high as we can, reboot,
			// restore the baud rate, and then reboot back into the bootloader. Ugh.
            lastStateChangeTime = DateTime.Now;
            state = State.SettingUp;

            // Fast mode needs the settings read from 0x0600 while idle. Without them the device is
            // rebooted at the current serial settings.
            if (FastMode && fastModeInitialSettings != null)
            {
                UpdateStatus("Fast Mode: Configuring device to use fastest baud rate (230.4k)");
                // Baud rate 230.4k, no parity, one stop bit.
                var settingsWrite = new RegisterWrite(new RegisterBlockDefinition(0x601, 5, 0x03), new ushort[] { 230, 0, 1, 0, 0x88 });
                if (RegisterChanged != null)
                    RegisterChanged(this, settingsWrite);
                // Also change our own serial settings.
                var changes = new SettingsChangedEventArgs(
                    "BaudRate", 230400,
                    "Parity", System.IO.Ports.Parity.None,
                    "StopBits", System.IO.Ports.StopBits.One
                );
                // Issued after the device write and before the reboot command, so the reboot
                // command follows the host's switch to 230.4k.
                api.ReloadModbusSettings(changes);
            }
            UpdateStatus("Rebooting device in bootloader mode...");
            var rebootWrite = new RegisterWrite(new RegisterDefinition(0x60A, 0x03), new ushort[] { 0xB001 });
            if (RegisterChanged != null)
                RegisterChanged(this, rebootWrite);
        }

        /// <summary>
        /// Exit bootloader mode.
        /// </summary>
        public void ExitBootloaderMode()
        {
            lastStateChangeTime = DateTime.Now;
            state = State.Restarting;

            if (FastMode && fastModeInitialSettings != null)
            {
                UpdateStatus("Fast Mode: Restoring original baud rate and serial settings...");
                UpdateStatus("Rebooting device in firmware mode...");
                // Writes nine registers from 0x601: the saved values of 0x601 to 0x604, then
                // 0x0088, three zeros, and 0xAA55 at 0x609. That is the same value the plain
                // reboot writes there.
                var rebootWrite = new RegisterWrite(new RegisterBlockDefinition(0x601, 9, 0x03), new ushort[] { fastModeInitialSettings[1], fastModeInitialSettings[2], fastModeInitialSettings[3], fastModeInitialSettings[4], 0x0088, 0, 0, 0, 0xAA55 });
                if (RegisterChanged != null)
                    RegisterChanged(this, rebootWrite);
            }
            else
            {
                // If not in fast mode, simple reboot.
                UpdateStatus("Rebooting device in firmware mode...");
                var rebootWrite = new RegisterWrite(new RegisterDefinition(0x609, 0x03), new ushort[] { 0xAA55 });
                if (RegisterChanged != null)
                    RegisterChanged(this, rebootWrite);
            }
            if (FastMode && fastModeInitialSettings != null)
            {
                // New settings are in EEPROM.
                var changes = new SettingsChangedEventArgs(
                    "BaudRate", fastModeInitialSettings[1] > 230 ? fastModeInitialSettings[1] : fastModeInitialSettings[1] * 1000,
                    "Parity", fastModeInitialSettings[2] == 0 ? Parity.None : (fastModeInitialSettings[2] == 1 ? Parity.Odd : Parity.Even),
                    "StopBits", fastModeInitialSettings[3] == 1 ? StopBits.One : StopBits.Two
                );
                // Host settings are switched only after the reboot write has been issued, so that
                // write still goes out at the fast rate.
                api.ReloadModbusSettings(changes);
            }
        }

        /// <summary>
        /// Gets the description of a format code from the first two bytes of a firmware file.
        /// </summary>
        /// <param name="formatCode">The format code.</param>
        /// <returns>System.String.</returns>
        public static string GetFormat(ushort formatCode)
		{
			switch (formatCode)
			{
				case 0x0001:
					return "Default";
				case 0x0002:
					return "XB Supported";
				case 0x0003:
					return "Compressed";
                case 0x0004:
                    return "Stateless Encryption";
                default:
					return "Unknown";
			}
		}

        /// <summary>
        /// Reads the file metadata at the specified index. Returns false if the index is invalid; otherwise, returns true and shows the device at that index on the dialog.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>System.Boolean.</returns>
        public bool ReadFileMetadata(int index = 0)
		{
			try
			{
				using (var streamBase = File.Open(firmwareFileTextBox.Text, FileMode.Open, FileAccess.Read))
				{
					var reader = new BinaryReader(streamBase);
					var info = new FirmwareInformation();
                    uint blockSize = 0;
                    // Images are read in order and each header overwrites info, so after the loop
                    // info describes the image at index.
                    for (int i = 0; i <= index; i++)
                    {
						// An EndOfStreamException from a header read means there is no image at
						// index, which ends a multi-image update.
						try
						{
							// Skip previous blocks.
							info.formatCode = reader.ReadUInt16();
							info.version = reader.ReadUInt16();
							info.products = reader.ReadUInt32();
							info.size = reader.ReadUInt32();
							info.checksum = reader.ReadUInt16();
							info.target = reader.ReadUInt16();
							reader.ReadBytes(16); // Reserved.
							// Format codes 1, 2 and 4 are accepted; 3 and anything else stop
							// parsing.
							if (info.formatCode != 0x01 && info.formatCode != 0x02 && info.formatCode != 0x04)
								throw new Exception("FormatCode (first two bytes in file) reads as " + info.formatCode + ", which is unknown. Codes 1 and 2 are supported.");
							// Uses the same padding rule as the skip loop in StartUpdate, and both
							// must agree or later images are read from the wrong offset. Size 100
							// gives 112, and size 96 also gives 112 because an exact multiple of
							// 16 gets one extra 16-byte row.
							blockSize = (((info.size - 1) / 16) + 1) * 16;
							if (info.size % 16 == 0)
								blockSize += 16;
							reader.ReadBytes((int)blockSize);
						}
						catch(EndOfStreamException)
						{
							// Not enough blocks.
							return false;
						}
                    }
					// Only the low 16 bits of products are shown.
					newDeviceTextBox.Text = GetDeviceString((ushort)info.products);
					newVersionTextBox.Text = (info.version / 100d).ToString("F2");
					// The 32 covers the header (16 bytes of fields and 16 reserved), which is
					// flashed together with the payload. Size 100 gives 112 + 32 = 144 bytes.
					newFullSize = blockSize + 32;
					newFirmwareInformation = info;
					fileValid = true;
					startUpdateButton.Enabled = state == State.Idle && modbusValid && fileValid && Compatible(currentFirmwareInformation.products, info.products);
					return true;
				}
			}
			catch (Exception e)
			{
				newDeviceTextBox.Text = "<Could Not Open>";
				newVersionTextBox.Text = "";
				fileValid = false;
				startUpdateButton.Enabled = false;
                UpdateStatus("Could not open firmware file " + firmwareFileTextBox.Text + ": " + e.Message);
				return false;
			}
		}

        /// <summary>
        /// Starts the update, or if index is nonzero, continues it.
        /// </summary>
        /// <param name="index">The index.</param>
        void StartUpdate(int index)
		{
            // Read the firmware version info and set up internal variables.
            var success = ReadFileMetadata(index);
			// A file that could not be read, or an image of unknown format, clears fileValid; the
			// update stops there, with the device left in the bootloader.
			if (!success && !fileValid)
			{
				UpdateStatus("Update failed: " + statusLabel.Text);
				state = State.Idle;
				lastStateChangeTime = DateTime.Now;
				progressBar.Value = 0;
				return;
			}
			// Otherwise a failed read means we are at the end of the list.
			if (!success)
			{
				// Boot back into normal mode.
				state = State.Restarting;
				lastStateChangeTime = DateTime.Now;
				UpdateStatus("Flashing complete; rebooting device...");
				ExitBootloaderMode();
				return;
			}

            // Set only after the image was found, so the next call moves on to the following
            // image. When none is left, ReadFileMetadata returns false and the device is rebooted.
            newFirmwareIndex = index; // 0-based.

            try {
				using (var streamBase = File.Open(firmwareFileTextBox.Text, FileMode.Open, FileAccess.Read))
				{
					var reader = new BinaryReader(streamBase);
					// ReadFileMetadata(index) has already set newFullSize for this image, so the
					// buffer holds exactly its header and payload.
					fileBytes = new byte[newFullSize];
					for (int i = 0; i < index; i++)
					{
						// Skip previous blocks.
						reader.ReadBytes(8);
						var size = reader.ReadUInt32();
						reader.ReadBytes(4);
						var inBlockSize = (((size - 1) / 16) + 1) * 16+ 32;
						if (size % 16 == 0)
							inBlockSize += 16;
						// Each image is a 32-byte header followed by its payload padded to 16
						// bytes, plus a further 16 when the size is already a multiple of 16. The
						// 16 header bytes already read here are subtracted. Size 100 spans 112 +
						// 32 = 144 bytes, and size 96 spans 96 + 16 + 32 = 144.
						reader.ReadBytes((int)inBlockSize - 16);
					}

					reader.Read(fileBytes, 0, (int)newFullSize);

					// Bytes 4 and 5 are the low half of the header's products field, stored low
					// byte first.
					var productID = (ushort)((fileBytes[0x05] << 8) | fileBytes[0x04]);
					updatingDeviceName = GetDeviceString(productID);
				}
			}
			catch
			{
				UpdateStatus("Failed to read firmware file.");
			}

			// Continue update process.
			state = State.Updating;
			lastStateChangeTime = DateTime.Now;
			updatePosition = 0;
			// Each image starts at position 0 with its header, and a failure there is treated as
			// the device still erasing.
			SendUpdatePacket(updatePosition);
        }

        /// <summary>
        /// Sends the next update packet.
        /// </summary>
        void SendUpdatePacket(int position)
		{
			var originalPosition = position;
			// Bytes are packed high byte first into up to 96 words, or 192 bytes, which must equal
			// updatePacketSize. An odd final byte gets a zero low byte.
			for (int i = 0; i < 96 && position < newFullSize; i++, position += 2)
			{
				if (position + 1 < newFullSize)
					buffer[i] = (ushort)((fileBytes[position] << 8) | fileBytes[position+1]);
				else
					buffer[i] = (ushort)((fileBytes[position] << 8) | 0);
			}
			// Each register holds two bytes, so the register address is 0x2000 plus half the byte
			// position: position 192 writes from 0x2060. The first packet starts with the image
			// header.
			var write = new RegisterWrite(new RegisterBlockDefinition((ushort)((0x2000) + originalPosition / 2), 96, 0x03), buffer);
			if (RegisterChanged != null)
				RegisterChanged(this, write);
		}

        /// <summary>
        /// The update step cannot exceed 192 bytes.
        /// </summary>
        const int updatePacketSize = 192; // Bytes

        /// <summary>
        /// Determines whether part number of the firmware file is compatible with the device. Bit strings. 
        /// </summary>
        private bool Compatible(uint device, uint firmware)
        {
            // Product fields are bit sets, and any shared bit makes them compatible. A zero on
            // either side shares nothing and never meets the special case, so it always fails.
            if ((device & firmware) != 0)
				return true;
			// Special case: a WattsOn-Mark II device also accepts WattsOn-Mark II (DLM) firmware.
			if ((device & 0x01u) != 0 && (firmware & 0x08u) != 0)
				return true;
			return false;
        }

        /// <summary>
        /// Handles the Click event of the startUpdateButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void startUpdateButton_Click(object sender, EventArgs e)
        {
			// Versions are compared as raw hundredths. Only a Yes answer continues; No and Cancel
			// both stop.
			if (currentFirmwareInformation.version == newFirmwareInformation.version)
			{
				if (DialogResult.Yes != MessageBox.Show(this,
                    "Both the device and the firmware file have the same version ("
                        + (currentFirmwareInformation.version / 100f).ToString("F2") + "); are you sure you want to re-load the same version?",
                    "Identical Firmware Warning", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
					return;
			}
			else if (currentFirmwareInformation.version > newFirmwareInformation.version)
			{
				if (DialogResult.Yes != MessageBox.Show(this,
					"The firmware file (" + (newFirmwareInformation.version / 100f).ToString("F2")
						+ ") is older than the firmware already on the device ("
						+ (currentFirmwareInformation.version / 100f).ToString("F2") + "). Are you sure you want to update?",
                    "Downgrading Firmware Warning", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
					return;
			}
			// Disable the button and enter bootloader mode.
			startUpdateButton.Enabled = false;
			UpdateStatus("Entering Bootloader mode...");
			statusLabel.Invalidate();
			// Lets the status label repaint before the bootloader writes start.
			Application.DoEvents();
			EnterBootloaderMode();
		}
        public override event RegisterChangedEventHandler RegisterChanged;
    }

}
