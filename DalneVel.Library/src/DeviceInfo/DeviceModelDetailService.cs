using System.Globalization;
using System.Xml;
using DalneVel.Library.Helper;
using DalneVel.Library.Models;
using DalneVel.Library.Models.Event;
using DalneVel.Library.Models.Matrix;
using DalneVel.Library.Models.Meter;
using DalneVel.Library.Models.Setting;
using DalneVel.Library.Models.Trip;
using Serilog;

namespace DalneVel.Library.Service.DeviceInfo
{
    /// <summary>
    /// Service for loading and processing device configuration from XML files.
    /// </summary>
    public class DeviceModelDetailService : IDeviceModelDetailService
    {
        private string _xmlPath;
        private DeviceRootModel _deviceRootModel;

        // Lookup tables by table element name: code -> display label
        private readonly Dictionary<string, Dictionary<int, string>> _lookupRegistry =
            new Dictionary<string, Dictionary<int, string>>(StringComparer.OrdinalIgnoreCase);

        // ------------------------------------------------------------

        /// <summary>
        /// Loads the device configuration from the XML file.
        /// </summary>
        /// <param name="modelName">The device model name (e.g., "282,283,284").</param>
        /// <param name="onError">Optional error callback.</param>
        public void LoadDeviceConfiguration(string modelName, Action<string> onError = null)
        {
            if (!modelName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                modelName += ".xml";
            XmlFileInitializer.EnsureXmlFileAvailable(modelName);
            // Use the standardized method to get the XML file path:
            _xmlPath = Path.Combine(AppContext.BaseDirectory, "Resources", "Pdb", modelName);

            string error;
            _deviceRootModel = XmlHelper.DeserializeXmlFile<DeviceRootModel>(_xmlPath, out error);
            if (_deviceRootModel == null)
            {
                _lookupRegistry.Clear();
                onError?.Invoke(error ?? "Failed to load XML file.");
                return;
            }

            // Build lookup registry at load time; avoids parsing XML on each read
            BuildLookupRegistry();
        }

        /// <summary>
        /// Returns the matrix configuration.
        /// </summary>
        public MatrixModel GetMatrix() => _deviceRootModel?.MatrixModel;

        public MeteringModel GetMetering() => _deviceRootModel?.MeteringModel;

        public Settings GetSettings() => _deviceRootModel?.Settings;

        public DataRecordsModel GetDataRecords() => _deviceRootModel?.DataRecordsModel;

        public TripModel GetTripTestRecord() => _deviceRootModel?.TripTest;
        public TripModel GetTripRecord() => _deviceRootModel?.Trip;

        public TripModel GetCalibrationRecord() => _deviceRootModel?.CalibrationModel;

        public List<calibPhaseTableModel> GetCalibrationPhaseTable() => _deviceRootModel?.CalibPhaseTables;

        // ------------------------------------------------------------

        /// <summary>
        /// Returns true if MeteringModel is present and has at least one metering node.
        /// </summary>
        public bool IsMeteringAvailable()
        {
            return _deviceRootModel?.MeteringModel?.MeteringNode?.Parameters?.Any() ?? false;
        }

        /// <summary>
        /// Returns true if the BO Matrix configuration is present and has at least one visible parameter.
        /// </summary>
        public bool IsBOMatrixAvailable()
        {
            return _deviceRootModel?.MatrixModel?.MatrixNodes
                ?.FirstOrDefault(x => x.NodeName == "DO Matrix")
                ?.Parameters?.Any(p => p.IsVisible) ?? false;
        }

        /// <summary>
        /// Returns true if the BI Matrix configuration is present and has at least one visible parameter.
        /// </summary>
        public bool IsBIMatrixAvailable()
        {
            return _deviceRootModel?.MatrixModel?.MatrixNodes
                ?.FirstOrDefault(x => x.NodeName == "DI Matrix")
                ?.Parameters?.Any(p => p.IsVisible) ?? false;
        }

        /// <summary>
        /// Returns true if the Settings configuration is present and has at least one category with visible parameters.
        /// </summary>
        public bool IsSettingsAvailable()
        {
            return _deviceRootModel?.Settings?.SettingCategories?.Any(category =>
            {
                return category?.Node?.Any(node =>
                {
                    return node?.Parameters?.Any() == true;
                }) == true;
            }) == true;
        }

        /// <summary>
        /// Returns true if the Event config is present and has at least one parameter.
        /// </summary>
        public bool IsEventAvailable()
        {
            return _deviceRootModel?.DataRecordsModel?.RecordsNodes
                ?.FirstOrDefault(node => node.NodeName == "Events Records")
                ?.Parameters?.Any() == true;
        }

        /// <summary>
        /// Returns true if the Fault config is present and has at least one parameter.
        /// </summary>
        public bool IsFaultAvailable()
        {
            return _deviceRootModel?.DataRecordsModel?.RecordsNodes
                ?.FirstOrDefault(node => node.NodeName == "Fault Records")
                ?.Parameters?.Any() == true;
        }

        /// <summary>
        /// Returns true if ResetCounters configuration is present and has at least one item.
        /// </summary>
        public bool IsResetCountersAvailable()
        {
            return _deviceRootModel?.Settings?.ResetCounters?
                .SelectMany(container => container.Items ?? Enumerable.Empty<ResetCounterModel>())
                .Any() == true;
        }

        // ------------------------------------------------------------

        /// <summary>
        /// Collects every element whose name ends with "Table" into the lookup registry.
        /// </summary>
        private void BuildLookupRegistry()
        {
            _lookupRegistry.Clear();
            try
            {
                var document = new XmlDocument();
                document.Load(_xmlPath);
                if (document.DocumentElement == null)
                    return;

                var tableNodes = document.DocumentElement.SelectNodes("descendant::*[substring(name(), string-length(name()) - 4) = 'Table']");
                if (tableNodes == null)
                    return;

                foreach (XmlNode node in tableNodes)
                {
                    if (node is XmlElement element)
                        ProcessTableElement(element);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error building lookup registry: {ex.Message}");
            }
        }

        private void ProcessTableElement(XmlElement element)
        {
            try
            {
                string tableName = element.Name;
                string data = element.GetAttribute("Data");
                string display = element.GetAttribute("Display");
                if (string.IsNullOrWhiteSpace(data))
                    return;

                if (!_lookupRegistry.TryGetValue(tableName, out var table))
                {
                    table = new Dictionary<int, string>();
                    _lookupRegistry[tableName] = table;
                }

                AddEntry(table, data, display);
            }
            catch (Exception ex)
            {
                Log.Error($"Error processing table element {element.Name}: {ex.Message}");
            }
        }

        private static void AddEntry(IDictionary<int, string> dict, string data, string display)
        {
            if (!TryParseCode(data, out var code))
                return;

            dict[code] = display ?? string.Empty;
        }

        /// <summary>
        /// Parses a code given as "0x.." hex, bare hex (contains A-F) or decimal.
        /// </summary>
        private static bool TryParseCode(string s, out int code)
        {
            code = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;

            s = s.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return int.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code);

            if (s.IndexOfAny("ABCDEFabcdef".ToCharArray()) >= 0)
                return int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code);

            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out code);
        }

        /// <summary>
        /// Returns the display label for a value in the given lookup table, or null if not found.
        /// </summary>
        public string? ResolveLookupLabel(string tableName, int value)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                return null;

            if (_lookupRegistry.Count == 0)
                BuildLookupRegistry();

            if (!_lookupRegistry.TryGetValue(tableName.Trim(), out var table) || !table.TryGetValue(value, out var label))
                return null;

            return label;
        }

        /// <summary>
        /// Returns the value for a display label in the given lookup table, or -1 if not found.
        /// </summary>
        public int ResolveLookupValue(string tableName, string label)
        {
            if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(label))
                return -1;

            if (_lookupRegistry.Count == 0)
                BuildLookupRegistry();

            if (_lookupRegistry.TryGetValue(tableName.Trim(), out var table))
            {
                foreach (var entry in table)
                {
                    if (string.Equals(entry.Value, label, StringComparison.OrdinalIgnoreCase))
                        return entry.Key;
                }
            }

            return -1;
        }
    }
}
