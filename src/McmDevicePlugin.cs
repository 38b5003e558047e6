/*
 * Defines the MCM device plugin: an icon, name and manufacturer, and a menu of operations that
 * each open a window through ModbusCommanderApi. Register-table operations pair
 * RegisterColumnDefinitions with view encoders and open a single-table or multi-table form. Fixed
 * views load an embedded XML map into a FixedViewForm. The firmware entry opens
 * FirmwareUpdateForm. Every form opened here is tagged with this plugin and an operation name;
 * forms from the three helpers also get a title of Name, a space, and that operation name.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ModbusCommander;
using ModbusCommander.Plugins;
using IO = System.IO;
using System.Collections.Generic;
using ModbusCommanderWattsOn2Plugin.Properties;
using ModbusCommander.ViewEncoders;

namespace ModbusCommanderWattsOn2Plugin {
    public class McmDevicePlugin : DevicePlugin {

        /// <summary>
        /// One constant is used as both the menu label and the firmware form's Operation, so the
        /// two always match.
        /// </summary>
        private const string firmwareUpdater = "Card Firmware Update";

        public Bitmap Icon => Resources.mcm;

        public string Name => "MCM";
        public string Manufacturer => "Fenvatec";

        /// <summary>
        /// Each read builds new encoder instances and a new list. Within one list, floatEncoder,
        /// floatEncoder4_20 and enumEncoder are single objects referenced by several columns.
        /// </summary>
        public List<IPluginOperation> Operations {
            get {
                FloatingPointStringViewEncoder floatEncoder = new FloatingPointStringViewEncoder();

                floatEncoder.ShowNanAs = "";

                // Used for input-card readings, where fault codes in NaN values must show as
                // labels. It is held through the base type because that is the declared type.
                FloatingPointStringViewEncoder floatEncoder4_20 = new FourToTwentyFloatingPointStringViewEncoder();

                EnumerationStringViewEncoder enumEncoder = new EnumerationStringViewEncoder();
                // The list is positional and includes blank strings and repeated labels such as
                // "ms", "MΩ" and "kJ/kg". Inserting or removing an entry shifts the index of every
                // later entry.
                enumEncoder.TextCodes = new List<string>() {"m²","ft²","mA","A","Ω","V","kV","MV","VA","kVA","MVA","VAR","kVAR","MVAR","deg-phase","PF","J","kJ","Wh","kWh","BTU","Therms","ton-hrs","J/kg","BTU/lb","cph","cpm","Hz","gram water/kg","%RH","mm","m","in.","ft","W/ft²","W/m²","Lumens","Luxes","ft candles","kg","Lbm","Tons","kg/s","kg/min","kg/h","lbm/min","lbm/h","W","kW","MW","BTU/h","hp","tons refrigeration","Pa","kPa","bars","psi","cm WC","in WC","mm Hg","cm Hg","in Hg","°C","K","°F","degree days C","degree days F","yr","mo","wk","days","hr","min","s","m/s","km/h","ft/s","ft/min","mph","ft³","m³","imp gal","L","gal","cfm","m³/s","imp gpm","L/s","L/min","gpm","deg-angular","°C/h","°C/min","°F/h","°F/min","","ppm","ppb","%","%/s","per min","per sec","psi/°F","rad","RPM","$","€","£","¥","₣","","","","","currency units","in²","cm²","BTUs/lb","cm","lbs mass/s","delta °F","delta K","kΩ","MΩ","mV","kJ/kg","MJ","J/K","J/kg-K","kHz","MHz","per hr","mW","hPa","mBar","meters³/h","L/h","kWh/m²","kWh/ft²","MJ/m²","MJ/ft²","W/m²-K","ft³/s","% obscuration/ft","% obscuration/m","MΩ","MWh","kBTU","MBTU","kJ/kg","MR/kg","kJ/K","MJ/K","N","g/s","g/min","Ton/h","KBTU/h","cs","ms","Nm","mm/s","mm/min","m/min","m/h","m³/min","m/s²","A/m","A/m²","Am²","F","H","Ωm","S","S/m","T","V/K","V/m","Wb","cd","cd/m²","K/h","K/min","Js","rad/s","m²/N","kg/m³","Ns","N/m","W/m/K","µS","ft³/h","US gal/h","km","µm","g","mg","mL","mL/s","dB","dbmV","dbV","mS","WRh","kWRh","MWRh","mm water","‰","g/g","kk/kg","g/kg","mg/g","mg/kg","g/mL","g/L","mg/L","µg/L","g/m³","mg/m³","µg/m³","ng/m³","g/cm³","Bq","kBq","MBq","Gy Other","mGy Other","µGy","Sv","mSv","µSv","µSv/h","dBA","NTU","pH","g/m²","min/K","Ωm²/m","As","VAh","kVAh","MVAh","VARh","kVARh","MVARh","V²h","A²h","Jh","ft³/day","m³/day","Wh/m³","J/m³","mol%","Pa·s","MMSCFM","","bytes","ms","counts","people","cfm/person","L/person","min/deg sq","kW/min","% open","% closed","flow cfm","flow m/h","flow L/s"};

                // The menu order here is the order shown, with two separators splitting it into
                // three groups. Card Parameters opens one window with MeasureCards and InputCards
                // tables. Voltage Parameters and General Information load embedded XML maps.
                // Virtual Points and Card Information open single tables, and each starts with a
                // numbering DummyView column. The lambdas ignore their parameter argument.
                return new List<IPluginOperation>(12) {
                    new PluginOperation("Card Parameters", (api, parameter) => OpenMultiTableForm(
                        "Card Parameters", api, 640, 920, new TableConfig[] {
                            new TableConfig("MeasureCards", new RegisterColumnView[] {
                                new DummyView("Channel #"),
                                new RegisterColumnView("Channel Name", new RegisterColumnDefinition(0x4900, 960, 8, 16), new AsciiStringViewEncoder()),
                                new RegisterColumnView("Energy (kWh)", new RegisterColumnDefinition(0x5300, 120, 2, 2), floatEncoder),
                                new RegisterColumnView("Power (kW)", new RegisterColumnDefinition(0x5100, 120, 2, 2), floatEncoder),
                                new RegisterColumnView("Current (A)", new RegisterColumnDefinition(0x5000, 120, 2, 2), floatEncoder),
                                new RegisterColumnView("Power Factor", new RegisterColumnDefinition(0x5200, 120, 2, 2), floatEncoder),
                                new RegisterColumnView("CT Ratio", new RegisterColumnDefinition(0x5600, 120, 2, 2), new TwoRegisterRatioStringViewEncoder()),
                                new RegisterColumnView("Voltage Channel", new RegisterColumnDefinition(0x5760, 20, 1, 1), new UnsignedShortViewEncoder())
                            }),
                            new TableConfig("InputCards", new RegisterColumnView[] {
                                new DummyView("Channel #"),
                                new RegisterColumnView("Channel Name", new RegisterColumnDefinition(0x4900, 960, 8, 16), new AsciiStringViewEncoder()),
                                new RegisterColumnView("Scaled Value", new RegisterColumnDefinition(0x7200, 512, 2, 2), floatEncoder4_20),
                                new RegisterColumnView("Units", new RegisterColumnDefinition(0x8400, 192, 1, 1), enumEncoder),
                                new RegisterColumnView("Mode", new RegisterColumnDefinition(0x7B60, 60, 1, 1), new UnsignedShortViewEncoder()),
                                new RegisterColumnView("Input Value", new RegisterColumnDefinition(0x7A00, 120, 2, 2), floatEncoder4_20),
                                new RegisterColumnView("Units", new RegisterColumnDefinition(0x8500, 60, 1, 1), enumEncoder)
                            })
                        }
                    )),
                    new PluginOperation("Voltage Parameters", (api, parameter) => OpenInternalXml("Voltages", api)),
                    new PluginOperation("User Registers (Virtual Points)", (api, parameter) => OpenTableForm(
                        "Virtual Points (Custom Parameters)", api, 300, 360, new RegisterColumnView[] {
                            new DummyView("Point #"),
                            new RegisterColumnView("Name", new RegisterColumnDefinition(0x3200, 992, 16, 16), new AsciiStringViewEncoder()),
                            new RegisterColumnView("Value", new RegisterColumnDefinition(0x3000, 124, 2, 2), floatEncoder)
                        }
                    )),
                    new PluginOperationSeparator(),
                    new PluginOperation("General Information", (api, parameter) => OpenInternalXml("General Information", api)),
                    new PluginOperation("Card Information", (api, parameter) => OpenTableForm(
                        "Card Information", api, 480, 360, new RegisterColumnView[] {
                            new DummyView("Card #"),
                            new RegisterColumnView("Card/Device", new RegisterColumnDefinition(0x4000, 672, 32, 32), new AsciiStringViewEncoder()),
                            new RegisterColumnView("Model", new RegisterColumnDefinition(0x4500, 336, 16, 16), new AsciiStringViewEncoder()),
                            new RegisterColumnView("Serial", new RegisterColumnDefinition(0x47C0, 42, 2, 2), new UnsignedDecimalStringViewEncoder()),
                            new RegisterColumnView("Firmware", new RegisterColumnDefinition(0x4820, 21, 1, 1), new FixedPointStringViewEncoder()),
                            new RegisterColumnView("Hardware", new RegisterColumnDefinition(0x4800, 21, 1, 1), new FixedPointStringViewEncoder())
                        }
                    )),
                    new PluginOperationSeparator(),
                    new PluginOperation(firmwareUpdater, OpenFirmwareUpdater)
                };
            }
        }

        /// <summary>
        /// Its signature matches the operation delegate, so it is passed by method group instead of
        /// through a lambda. Its parameter is never read.
        /// </summary>
        private void OpenFirmwareUpdater(ModbusCommanderApi api, object parameter = null) {

            var form = new FirmwareUpdateForm(api);
            // Here the window is added before Plugin and Operation are assigned. The table helpers
            // set them before adding.
            api.AddWindow(form);
            form.Plugin = this;
            form.Operation = firmwareUpdater;
        }

        /// <summary>
        /// Size, title and tags are all set before AddWindow hands the form over. E.g. "Card
        /// Parameters" gives a 640×920 form titled "MCM Card Parameters" with Operation "Card
        /// Parameters".
        /// </summary>
        private void OpenMultiTableForm(string name, ModbusCommanderApi api, int defaultWidth, int defaultHeight, params TableConfig[] tableConfigs) {

            ModbusCommander.ModbusForm modbusCommanderForm = new MultiTableModbusForm(tableConfigs);

            modbusCommanderForm.Size = new Size(defaultWidth, defaultHeight);
            modbusCommanderForm.Text = Name + " " + name;
            modbusCommanderForm.Operation = name;
            modbusCommanderForm.Plugin = this;
            api.AddWindow(modbusCommanderForm);
        }

        /// <summary>
        /// Same steps as OpenMultiTableForm, but with one TableModbusForm built from the columns.
        /// E.g. "Card Information" opens at 480×360, titled "MCM Card Information".
        /// </summary>
        private void OpenTableForm(string name, ModbusCommanderApi api, int defaultWidth, int defaultHeight, params RegisterColumnView[] columns) {

            ModbusCommander.ModbusForm modbusCommanderForm = new TableModbusForm(columns);

            modbusCommanderForm.Size = new Size(defaultWidth, defaultHeight);
            modbusCommanderForm.Text = Name + " " + name;
            modbusCommanderForm.Operation = name;
            modbusCommanderForm.Plugin = this;
            api.AddWindow(modbusCommanderForm);
        }

        private void OpenInternalXml(string name, ModbusCommanderApi api) {
            
            // Resources are read from the assembly that contains WattsOn2DevicePlugin, so the map
            // files must be embedded there.
            Assembly assembly = Assembly.GetAssembly(typeof(WattsOn2DevicePlugin));

            // The resource name is built from the operation name; e.g. "Voltages" gives
            // "ModbusCommanderWattsOn2Plugin.Maps.MCM Voltages.xml". GetManifestResourceStream
            // returns null when no resource has that exact name. The using block disposes the
            // stream only after the form is built and added.
            using (IO.Stream stream = assembly.GetManifestResourceStream("ModbusCommanderWattsOn2Plugin.Maps.MCM " + name + ".xml")) {
                FixedViewForm form = new FixedViewForm();
                // The whole map is loaded while the stream is still open. After that, only the
                // SaveFile's groups and blocks are used.
                SaveFile file = SaveFile.Load(stream);

                foreach (ViewGroup group in file.Data) {
                    form.ViewGroups.Add(group);
                }

                // Optimization blocks are optional in a map and are skipped when the property is
                // null.
                if (file.OptimizationBlocks != null) {
                    foreach (RegisterBlockDefinition block in file.OptimizationBlocks) {
                        form.OptimizationBlocks.Add(block);
                    }
                }

                form.Text = Name + " " + name;
                // Changed is cleared only after all groups and blocks have been copied in. The
                // form is then locked, packed, tagged and added, in that order.
                form.Changed = false;
                form.Lock();
                form.Pack(250, 100);
                form.Operation = name;
                form.Plugin = this;
                api.AddWindow(form);
            }
        }
    }
}
