/*
 * Holds a WPF-bindable device configuration and converts it to and from JSON. The constructor
 * creates each protocol, discrete sensor, asset configuration and legacy load cell once and puts
 * those same instances into selection lists, each list headed by a "none" placeholder. LoadJson
 * parses text, calls Reset, then reads each CONFIG_ section. It assigns enabled RS232 protocols to
 * the four port slots, fills the discrete sensors, and selects the legacy load cell and asset
 * configuration. GetJSON works out the modem, tank, bucket and GPS type enums from which protocols
 * are Enabled, stamps the metadata time and serializes every public property not marked
 * JsonIgnore. The port slots, LegacyLoadCell, VolumeOffset and the selected asset raise
 * PropertyChanged, so bound views refresh when loading or Reset changes them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace AFDAU_Config_Tool
{
    public class ConfigProtocolModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the four port slots. The constructor gives each slot its own NONE
        /// protocol; Reset later replaces them with the shared placeholder RS232Protocols[0].
        /// </summary>
        private RS232Protocol _rs232port0;
        private RS232Protocol _rs232port1;
        private RS232Protocol _rs232port2;
        private RS232Protocol _rs232port3;
        private LegacyLoadCellProtocol _legacyloadcell;

        /// <summary>
        /// Every value of DISCRETE_INPUTS_SENSE, filled once in the constructor, as a fixed list
        /// for the view to choose from.
        /// </summary>
        [JsonIgnore]
        public IList<DISCRETE_INPUTS_SENSE> SensorSwitchSetup { get; }

        /// <summary>
        /// Index 0 is a NONE placeholder with a null name, and Reset points every port slot at it.
        /// The other entries are the same instances as the named protocol properties below.
        /// </summary>
        [JsonIgnore]
        public IList<RS232Protocol> RS232Protocols { get; set; }

        [JsonIgnore]
        public IList<DiscreteSensor> DiscreteSensors { get; set; }

        [JsonIgnore]
        public IList<LegacyLoadCellProtocol> LegacyLoadCellProtocols { get; set; }

        /// <summary>
        /// Currently selected legacy load cell. Assigning the value it already holds raises no
        /// notification.
        /// </summary>
        [JsonIgnore]
        public LegacyLoadCellProtocol LegacyLoadCell
        { 
            get
            {
                return _legacyloadcell;
            } 
            set
            {
                if (_legacyloadcell == value)
                    return;
                _legacyloadcell = value;
                OnPropertyChanged("LegacyLoadCell");
            }
        }

        /// <summary>
        /// Port slot 0. JsonToRS232Protocol puts an enabled protocol here when that protocol's PORT
        /// value is PORT_0. The slot is JsonIgnore, so it is not written out under its own name.
        /// </summary>
        [JsonIgnore]
        public RS232Protocol RS232Port0
        {
            get
            {
                return _rs232port0;
            }
            set
            {
                if (_rs232port0 == value)
                    return;
                _rs232port0 = value;
                OnPropertyChanged("RS232Port0");
            }
        }

        [JsonIgnore]
        public RS232Protocol RS232Port1
        {
            get
            {
                return _rs232port1;
            }
            set
            {
                if (_rs232port1 == value)
                    return;
                _rs232port1 = value;
                OnPropertyChanged("RS232Port1");
            }
        }

        [JsonIgnore]
        public RS232Protocol RS232Port2
        {
            get
            {
                return _rs232port2;
            }
            set
            {
                if (_rs232port2 == value)
                    return;
                _rs232port2 = value;
                OnPropertyChanged("RS232Port2");
            }
        }

        [JsonIgnore]
        public RS232Protocol RS232Port3
        {
            get
            {
                return _rs232port3;
            }
            set
            {
                if (_rs232port3 == value)
                    return;
                _rs232port3 = value;
                OnPropertyChanged("RS232Port3");
            }
        }
        /// <summary>
        /// Written under METADATA. The constructor sets VERSION and DESCRIPTION, and GetJSON
        /// overwrites TIME_STAMP on each call.
        /// </summary>
        public class Metadata
        {
            public UInt16 VERSION { get; set; }
            public string DESCRIPTION { get; set; }
            public DateTime TIME_STAMP { get; set; }
        }

        public Metadata METADATA { get; set; }
        /// <summary>
        /// These four type enums are outputs that GetJSON computes. LoadJson never reads them back.
        /// </summary>
        public BUCKET_SENSOR_TYPE CONFIG_BUCKET_SENSOR { get; set; }
        public TANK_SENSOR_TYPE CONFIG_TANK_SENSOR { get; set; }
        public GPS_SENSOR_TYPE CONFIG_GPS_SENSOR { get; set; }
        public MODEM_DEVICE_TYPE CONFIG_MODEM_DEVICE { get; set; }

        /// <summary>
        /// Each JsonPropertyName here must match the string key that LoadJson passes for the same
        /// object. If one side is renamed and the other is not, that section is silently skipped on
        /// load.
        /// </summary>
        [JsonPropertyName("CONFIG_ROCKAIR")]
        public RS232Protocol RockairProtocol { get; set; }

        [JsonPropertyName("CONFIG_V2TRACK")]
        public RS232Protocol V2TrackProtocol { get; set; }

        [JsonPropertyName("CONFIG_DEBUG")]
        public RS232Protocol RemoteProtocol { get; set; }

        [JsonPropertyName("CONFIG_REABE")]
        public RS232Protocol ReabeProtocol { get; set; }

        [JsonPropertyName("CONFIG_MSI1")]
        public RS232Protocol MSIProtocol { get; set; }

        [JsonPropertyName("CONFIG_HELITAK")]
        public RS232Protocol HelitakProtocol { get; set; }

        [JsonPropertyName("CONFIG_DZM")]
        public RS232Protocol DZMProtocol { get; set; }

        [JsonPropertyName("CONFIG_C40")]
        public RS232Protocol C40Protocol { get; set; }

        [JsonPropertyName("CONFIG_SERIAL_API")]
        public RS232Protocol SerialAPIProtocol { get; set; }
        
        [JsonPropertyName("CONFIG_MSI_DSC")]
        public RS232Protocol MSIDSCProtocol { get; set; }

        /// <summary>
        /// Legacy load cells are written under their CONFIG_ keys. On load only their ENABLED flag
        /// is used, to pick LegacyLoadCell.
        /// </summary>
        [JsonPropertyName("CONFIG_C39")]
        public LegacyLoadCellProtocol C39LoadCell { get; set; }

        [JsonPropertyName("CONFIG_MSI150XM")]
        public LegacyLoadCellProtocol MSI150XMLoadCell { get; set; }

        /// <summary>
        /// Discrete sensors are written and read under these keys. On load, INPUT, SENSE and
        /// DEBOUNCE are copied into the existing instances.
        /// </summary>
        [JsonPropertyName("CONFIG_ENGINE_ON")]
        public DiscreteSensor EngineOnSwitch { get; set; }

        [JsonPropertyName("CONFIG_AIRBORNE")]
        public DiscreteSensor AirborneSwitch { get; set; }

        [JsonPropertyName("CONFIG_BUCKET_OPEN")]
        public DiscreteSensor BucketDoorOpenSwitch { get; set; }

        [JsonPropertyName("CONFIG_TANK_OPEN")]
        public DiscreteSensor TankDoorOpenSwitch { get; set; }

        [JsonPropertyName("CONFIG_BUCKET_ADDITIVE")]
        public DiscreteSensor BucketAdditivePumpSwitch { get; set; }

        [JsonPropertyName("CONFIG_TANK_ADDITIVE")]
        public DiscreteSensor TankAdditivePumpSwitch { get; set; }

        [JsonPropertyName("CONFIG_ADDITIVE_SELECT")]
        public DiscreteSensor AdditiveSelectionSwitch { get; set; }

        [JsonPropertyName("CONFIG_PREMIX_SELECT")]
        public DiscreteSensor PremixSelectionSwitch { get; set; }

        [JsonPropertyName("CONFIG_CONTAINER_SELECT")]
        public DiscreteSensor ContainerTypeSwitch { get; set; }

        [JsonPropertyName("CONFIG_LANDING_GEAR_UP")]
        public DiscreteSensor LandingGearUpSwitch { get; set; }

        [JsonPropertyName("CONFIG_PUMP_ON")]
        public DiscreteSensor PumpOnSwitch { get; set; }

        /// <summary>
        /// The three asset objects are JsonIgnore. Only the integer type is written, under
        /// CONFIG_ASSET, and JsonToAssetConfig maps it back to one of these objects.
        /// </summary>
        [JsonIgnore]
        public AssetConfiguration HelicopterAssetConfig { get; set; }

        [JsonIgnore]
        public AssetConfiguration AT802AssetConfig { get; set; }

        [JsonIgnore]
        public AssetConfiguration AT802FAssetConfig { get; set; }

        /// <summary>
        /// Read from CONFIG_VOLUME_OFFSET on load, and set to 0 by Reset.
        /// </summary>
        [JsonPropertyName("CONFIG_VOLUME_OFFSET")]
        public int VolumeOffset
        {
            get
            {
                return volume_offset;
            }
            set
            {
                if (volume_offset == value)
                    return;
                volume_offset = value;
                OnPropertyChanged("VolumeOffset");
            }
        }
        
        [JsonIgnore]
        public IList<AssetConfiguration> AssetConfigurations { get; set; }

        /// <summary>
        /// Public so the serializer writes it as CONFIG_ASSET. The AssetConfigurationSelected
        /// setter keeps it in step with the selected object, and HasAsset tests it.
        /// </summary>
        [JsonPropertyName("CONFIG_ASSET")]
        public int _assetconfigurationtype { get; set; }

        [JsonIgnore]
        private AssetConfiguration _assetconfiguration { get; set; }

        [JsonIgnore]
        public AssetConfiguration AssetConfigurationSelected
        {
            get
            {
                return _assetconfiguration;
            }
            set
            {
                if (_assetconfiguration == value)
                    return;
                _assetconfiguration = value;
                // The value must not be null, because its Type is read here. For example,
                // selecting AT802AssetConfig stores (int)ASSET_CONFIG_TYPE.AT802.
                _assetconfigurationtype = (Int32)value.Type;
                OnPropertyChanged("AssetConfigurationSelected");
            }
        }

        /// <summary>
        /// Private backing store for VolumeOffset. Being private, it is not serialized itself.
        /// </summary>
        private int volume_offset { get; set; }

        /// <summary>
        /// Parse runs before Reset, so text that is not valid JSON throws from Parse and leaves the
        /// current settings untouched. Valid JSON always resets first. A missing
        /// CONFIG_VOLUME_OFFSET or CONFIG_ASSET raises KeyNotFoundException, which is caught at the
        /// end, so loading stops there and the earlier sections stay applied.
        /// </summary>
        public void LoadJson(string jsonString)
        {
            using (JsonDocument document = JsonDocument.Parse(jsonString))
            {
                // Resetting first means sections absent from the JSON fall back to the NONE
                // defaults instead of keeping values from a previous load.
                Reset();

                try
                {
                    var root = document.RootElement;

                    // Each helper catches its own exceptions, so a missing or malformed section
                    // skips only that protocol. The order matters: when two enabled protocols name
                    // the same port, the later call wins. For example, if ROCKAIR and DZM both
                    // give PORT 1, RS232Port1 ends up as DZMProtocol.
                    JsonToRS232Protocol(root, "CONFIG_ROCKAIR", RockairProtocol);
                    JsonToRS232Protocol(root, "CONFIG_V2TRACK", V2TrackProtocol);
                    JsonToRS232Protocol(root, "CONFIG_DEBUG", RemoteProtocol);
                    JsonToRS232Protocol(root, "CONFIG_REABE", ReabeProtocol);
                    JsonToRS232Protocol(root, "CONFIG_MSI1", MSIProtocol);
                    JsonToRS232Protocol(root, "CONFIG_HELITAK", HelitakProtocol);
                    JsonToRS232Protocol(root, "CONFIG_DZM", DZMProtocol);
                    JsonToRS232Protocol(root, "CONFIG_C40", C40Protocol);
                    JsonToRS232Protocol(root, "CONFIG_SERIAL_API", SerialAPIProtocol);
                    JsonToRS232Protocol(root, "CONFIG_MSI_DSC", MSIDSCProtocol);

                    // Specific door and additive keys are read first. The generic keys below may
                    // then overwrite these sensors.
                    JsonToDiscreteSensor(root, "CONFIG_ENGINE_ON", EngineOnSwitch);
                    JsonToDiscreteSensor(root, "CONFIG_AIRBORNE", AirborneSwitch);
                    JsonToDiscreteSensor(root, "CONFIG_BUCKET_OPEN", BucketDoorOpenSwitch);
                    JsonToDiscreteSensor(root, "CONFIG_TANK_OPEN", TankDoorOpenSwitch);
                    JsonToDiscreteSensor(root, "CONFIG_BUCKET_ADDITIVE", BucketAdditivePumpSwitch);
                    JsonToDiscreteSensor(root, "CONFIG_TANK_ADDITIVE", TankAdditivePumpSwitch);
                    JsonToDiscreteSensor(root, "CONFIG_ADDITIVE_SELECT", AdditiveSelectionSwitch);
                    JsonToDiscreteSensor(root, "CONFIG_PREMIX_SELECT", PremixSelectionSwitch);
                    JsonToDiscreteSensor(root, "CONFIG_CONTAINER_SELECT", ContainerTypeSwitch);
                    JsonToDiscreteSensor(root, "CONFIG_LANDING_GEAR_UP", LandingGearUpSwitch);
                    JsonToDiscreteSensor(root, "CONFIG_PUMP_ON", PumpOnSwitch);

                    // If both load cells are enabled in the JSON, MSI150XM is read second and ends
                    // up as LegacyLoadCell.
                    JsonToLegacyLoadCellProtocol(root, "CONFIG_C39", C39LoadCell);
                    JsonToLegacyLoadCellProtocol(root, "CONFIG_MSI150XM", MSI150XMLoadCell);

                    // The generic CONFIG_CONTAINER_OPEN and CONFIG_ADDITIVE_INJECT keys are routed
                    // to the bucket switches when a bucket gauge or load cell is Enabled, and
                    // otherwise to the tank switches when Reabe or Helitak is Enabled. The bucket
                    // branch is tested first, so it wins when both kinds are enabled. If neither
                    // kind is enabled, these keys are ignored.
                    if (C39LoadCell.Enabled || MSI150XMLoadCell.Enabled || MSIProtocol.Enabled || C40Protocol.Enabled || MSIDSCProtocol.Enabled)
                    {
                        JsonToDiscreteSensor(root, "CONFIG_CONTAINER_OPEN", BucketDoorOpenSwitch);
                        JsonToDiscreteSensor(root, "CONFIG_ADDITIVE_INJECT", BucketAdditivePumpSwitch);
                    }
                    else if (ReabeProtocol.Enabled || HelitakProtocol.Enabled)
                    {
                        JsonToDiscreteSensor(root, "CONFIG_CONTAINER_OPEN", TankDoorOpenSwitch);
                        JsonToDiscreteSensor(root, "CONFIG_ADDITIVE_INJECT", TankAdditivePumpSwitch);
                    }

                    // A missing key throws KeyNotFoundException, which also skips the asset step
                    // below.
                    VolumeOffset = root.GetProperty("CONFIG_VOLUME_OFFSET").GetInt32();

                    JsonToAssetConfig(root.GetProperty("CONFIG_ASSET").GetInt32());
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                {

                }
            }
        }

        /// <summary>
        /// Only ENABLED is read. When it is true, the given load cell becomes LegacyLoadCell;
        /// otherwise the selection from Reset stays. A missing key or a non-boolean value is
        /// swallowed.
        /// </summary>
        private void JsonToLegacyLoadCellProtocol(JsonElement protocolElement, string key, LegacyLoadCellProtocol protocol)
        {
            try
            {
                var element = protocolElement.GetProperty(key);
                if (element.GetProperty("ENABLED").GetBoolean())
                    LegacyLoadCell = protocol;
            }
            catch { }
        }

        /// <summary>
        /// ENABLED and PORT are read, and only the matching port slot is changed. A PORT value
        /// outside PORT_0 to PORT_3 falls to the default case and assigns nothing. A disabled
        /// protocol leaves the slots as Reset set them.
        /// </summary>
        private void JsonToRS232Protocol(JsonElement protocolElement, string key, RS232Protocol protocol)
        {
            try
            {
                var element = protocolElement.GetProperty(key);
                if (element.GetProperty("ENABLED").GetBoolean())
                {
                    switch ((RS232_PORTS)element.GetProperty("PORT").GetInt32())
                    {
                        case RS232_PORTS.PORT_0:
                            RS232Port0 = protocol;
                            break;
                        case RS232_PORTS.PORT_1:
                            RS232Port1 = protocol;
                            break;
                        case RS232_PORTS.PORT_2:
                            RS232Port2 = protocol;
                            break;
                        case RS232_PORTS.PORT_3:
                            RS232Port3 = protocol;
                            break;
                        default:
                            break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// NONE and unknown type numbers leave the selection Reset made, AssetConfigurations[0].
        /// </summary>
        private void JsonToAssetConfig(int type)
        {
            switch ((ASSET_CONFIG_TYPE)type)
            {
                case ASSET_CONFIG_TYPE.NONE:
                    break;
                case ASSET_CONFIG_TYPE.HELICOPTER:
                    AssetConfigurationSelected = HelicopterAssetConfig;
                    break;
                case ASSET_CONFIG_TYPE.AT802:
                    AssetConfigurationSelected = AT802AssetConfig;
                    break;
                case ASSET_CONFIG_TYPE.AT802F_FIREBOSS:
                    AssetConfigurationSelected = AT802FAssetConfig;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// INPUT, SENSE and DEBOUNCE are assigned in that order, and any failure stops the rest.
        /// For example, if DEBOUNCE is missing, Input and isInverted are updated while Debounce
        /// keeps the value from Clear.
        /// </summary>
        private void JsonToDiscreteSensor(JsonElement protocolElement, string key, DiscreteSensor sensor)
        {
            try
            {
                var element = protocolElement.GetProperty(key);
                sensor.Input = (DISCRETE_INPUTS)element.GetProperty("INPUT").GetInt32();
                // SENSE may be a JSON boolean or a number. GetBoolean on a number throws
                // InvalidOperationException, and the number is then converted, so 0 gives false
                // and any nonzero value gives true.
                try // backwards compatibility 
                {
                    sensor.isInverted = element.GetProperty("SENSE").GetBoolean();
                }
                catch (InvalidOperationException)
                {
                    sensor.isInverted = Convert.ToBoolean(element.GetProperty("SENSE").GetInt32());
                }
                sensor.Debounce = element.GetProperty("DEBOUNCE").GetUInt32();
            }
            catch { }
        }

        /// <summary>
        /// Restores the NONE defaults. It clears every discrete sensor, points all four ports at
        /// the placeholder, and selects the first asset configuration and the first legacy load
        /// cell. It also zeroes the offset. It relies on the constructor having filled each list.
        /// </summary>
        public void Reset()
        {
            // by default set all settings to the NONE type
            foreach (DiscreteSensor ds in DiscreteSensors)
                ds.Clear();
                
            RS232Port0 = RS232Protocols[0];
            RS232Port1 = RS232Protocols[0];
            RS232Port2 = RS232Protocols[0];
            RS232Port3 = RS232Protocols[0];

            // Goes through the setter, so _assetconfigurationtype also becomes the placeholder's
            // Type.
            AssetConfigurationSelected = AssetConfigurations[0];

            LegacyLoadCell = LegacyLoadCellProtocols[0];

            VolumeOffset = 0;
        }

        /// <summary>
        /// Uses the same four protocols that GetJSON treats as modems.
        /// </summary>
        public bool HasModem()
        {
            if (RockairProtocol.Enabled || V2TrackProtocol.Enabled || DZMProtocol.Enabled || SerialAPIProtocol.Enabled)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests the serialized integer rather than the selected object, so it reflects the most
        /// recent selection or load.
        /// </summary>
        public bool HasAsset()
        {
            if (_assetconfigurationtype > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each type starts at NONE, and in each chain the first Enabled protocol wins. For
        /// example, with MSI and C40 both enabled, the bucket sensor is MSI_1. RemoteProtocol feeds
        /// the tank, bucket and GPS types at once. In the GPS chain, Remote takes precedence over
        /// any modem.
        /// </summary>
        public string GetJSON()
        {
            CONFIG_GPS_SENSOR = GPS_SENSOR_TYPE.NONE;
            CONFIG_MODEM_DEVICE = MODEM_DEVICE_TYPE.NONE;
            CONFIG_BUCKET_SENSOR = BUCKET_SENSOR_TYPE.NONE;
            CONFIG_TANK_SENSOR = TANK_SENSOR_TYPE.NONE;

            // determine modem device
            if (RockairProtocol.Enabled)
                CONFIG_MODEM_DEVICE = MODEM_DEVICE_TYPE.ROCKAIR;
            else if (V2TrackProtocol.Enabled)
                CONFIG_MODEM_DEVICE = MODEM_DEVICE_TYPE.V2TRACK;
            else if (DZMProtocol.Enabled)
                CONFIG_MODEM_DEVICE = MODEM_DEVICE_TYPE.DZM;
            else if (SerialAPIProtocol.Enabled)
                CONFIG_MODEM_DEVICE = MODEM_DEVICE_TYPE.SERIAL_API;

            // determine tank sensor
            if (ReabeProtocol.Enabled)
                CONFIG_TANK_SENSOR = TANK_SENSOR_TYPE.REABE;
            else if (HelitakProtocol.Enabled)
                CONFIG_TANK_SENSOR = TANK_SENSOR_TYPE.HELITAK;
            else if (RemoteProtocol.Enabled)
                CONFIG_TANK_SENSOR = TANK_SENSOR_TYPE.REMOTE;

            // determine bucket sensor
            if (MSIProtocol.Enabled)
                CONFIG_BUCKET_SENSOR = BUCKET_SENSOR_TYPE.MSI_1;
            else if (C39LoadCell.Enabled)
                CONFIG_BUCKET_SENSOR = BUCKET_SENSOR_TYPE.C39;
            else if (MSI150XMLoadCell.Enabled)
                CONFIG_BUCKET_SENSOR = BUCKET_SENSOR_TYPE.MSI_150XM;
            else if (RemoteProtocol.Enabled)
                CONFIG_BUCKET_SENSOR = BUCKET_SENSOR_TYPE.REMOTE;
            else if (C40Protocol.Enabled)
                CONFIG_BUCKET_SENSOR = BUCKET_SENSOR_TYPE.C40;
            else if (MSIDSCProtocol.Enabled)
                CONFIG_BUCKET_SENSOR = BUCKET_SENSOR_TYPE.MSI_DSC;
            
            // determine gps sensor
            if (RemoteProtocol.Enabled)
                CONFIG_GPS_SENSOR = GPS_SENSOR_TYPE.REMOTE;
            else if (RockairProtocol.Enabled || V2TrackProtocol.Enabled || DZMProtocol.Enabled || SerialAPIProtocol.Enabled)
                CONFIG_GPS_SENSOR = GPS_SENSOR_TYPE.MODEM;

            // Local time is used, and it is refreshed on every export.
            METADATA.TIME_STAMP = DateTime.Now;

            var options = new JsonSerializerOptions { WriteIndented = true };
            // Serializes this object's public properties that are not marked JsonIgnore. These
            // include the CONFIG_ protocol, sensor and load-cell objects with their own members,
            // the metadata, the computed type enums and the asset type number.
            string jsonString = JsonSerializer.Serialize(this, options);
            return jsonString;
        }

        /// <summary>
        /// Each named protocol, sensor, asset and load cell is created once and shared with its
        /// selection list. A choice made from a list therefore changes the same object that the
        /// named property and the JSON export use.
        /// </summary>
        public ConfigProtocolModel()
        {
            METADATA = new Metadata();
            METADATA.VERSION = 1;
            METADATA.DESCRIPTION = "AFDAU Configuration File";

            RockairProtocol = new RS232Protocol("RockAIR", PROTOCOL_TYPE.MODEM);
            V2TrackProtocol = new RS232Protocol("v2track", PROTOCOL_TYPE.MODEM);
            RemoteProtocol = new RS232Protocol("Remote", PROTOCOL_TYPE.GAUGE);
            ReabeProtocol = new RS232Protocol("Reabe Gauge", PROTOCOL_TYPE.GAUGE);
            MSIProtocol = new RS232Protocol("MSI-1", PROTOCOL_TYPE.GAUGE);
            HelitakProtocol = new RS232Protocol("Helitak Tank", PROTOCOL_TYPE.GAUGE);
            DZMProtocol = new RS232Protocol("DZMx", PROTOCOL_TYPE.MODEM);
            C40Protocol = new RS232Protocol("Onboard C40", PROTOCOL_TYPE.GAUGE);
            SerialAPIProtocol = new RS232Protocol("Spider X", PROTOCOL_TYPE.MODEM);
            MSIDSCProtocol = new RS232Protocol("MSI DSC", PROTOCOL_TYPE.GAUGE);

            RS232Protocols = new List<RS232Protocol>();
            // The placeholder must stay at index 0, because Reset selects it by index.
            RS232Protocols.Add(new RS232Protocol(null, PROTOCOL_TYPE.NONE));
            RS232Protocols.Add(RockairProtocol);
            RS232Protocols.Add(V2TrackProtocol);
            RS232Protocols.Add(RemoteProtocol);
            RS232Protocols.Add(ReabeProtocol);
            RS232Protocols.Add(MSIProtocol);
            RS232Protocols.Add(HelitakProtocol);
            RS232Protocols.Add(DZMProtocol);
            RS232Protocols.Add(C40Protocol);
            RS232Protocols.Add(SerialAPIProtocol);
            RS232Protocols.Add(MSIDSCProtocol);


            // The numeric argument gives Engine On a debounce of 2000. The door sensors get 0.
            EngineOnSwitch = new DiscreteSensor("Engine On", 2000, true);
            AirborneSwitch = new DiscreteSensor("Airborne", 2000, true);
            BucketDoorOpenSwitch = new DiscreteSensor("Bucket Door Open", 0, false);
            TankDoorOpenSwitch = new DiscreteSensor("Tank Door Open", 0, false);
            BucketAdditivePumpSwitch = new DiscreteSensor("Bucket Additive Inject", 0, true);
            TankAdditivePumpSwitch = new DiscreteSensor("Tank Additive Inject", 0, true);
            AdditiveSelectionSwitch = new DiscreteSensor("Additive Select", 2000, true);
            PremixSelectionSwitch = new DiscreteSensor("Premix Select", 2000, true);
            ContainerTypeSwitch = new DiscreteSensor("Container Type", 2000, true);
            LandingGearUpSwitch = new DiscreteSensor("Landing Gear Up", 2000, true);
            PumpOnSwitch = new DiscreteSensor("Pump On", 2000, true);
            DiscreteSensors = new List<DiscreteSensor>();
            DiscreteSensors.Add(EngineOnSwitch);
            DiscreteSensors.Add(AirborneSwitch);
            DiscreteSensors.Add(BucketDoorOpenSwitch);
            DiscreteSensors.Add(TankDoorOpenSwitch);
            DiscreteSensors.Add(BucketAdditivePumpSwitch);
            DiscreteSensors.Add(TankAdditivePumpSwitch);
            DiscreteSensors.Add(AdditiveSelectionSwitch);
            DiscreteSensors.Add(PremixSelectionSwitch);
            DiscreteSensors.Add(ContainerTypeSwitch);
            DiscreteSensors.Add(LandingGearUpSwitch);
            DiscreteSensors.Add(PumpOnSwitch);

            HelicopterAssetConfig = new AssetConfiguration("Helicopter", ASSET_CONFIG_TYPE.HELICOPTER);
            AT802AssetConfig = new AssetConfiguration("AT802", ASSET_CONFIG_TYPE.AT802);
            AT802FAssetConfig = new AssetConfiguration("AT802F Fireboss", ASSET_CONFIG_TYPE.AT802F_FIREBOSS);
            AssetConfigurations = new List<AssetConfiguration>();
            // The default asset configuration at index 0 is what Reset selects.
            AssetConfigurations.Add(new AssetConfiguration());
            AssetConfigurations.Add(HelicopterAssetConfig);
            AssetConfigurations.Add(AT802AssetConfig);
            AssetConfigurations.Add(AT802FAssetConfig);

            C39LoadCell = new LegacyLoadCellProtocol("Onboard C39");
            MSI150XMLoadCell = new LegacyLoadCellProtocol("MSI 150XM");
            LegacyLoadCellProtocols = new List<LegacyLoadCellProtocol>();
            LegacyLoadCellProtocols.Add(new LegacyLoadCellProtocol(null));
            LegacyLoadCellProtocols.Add(C39LoadCell);
            LegacyLoadCellProtocols.Add(MSI150XMLoadCell);

            // Until Reset runs, each slot holds its own NONE instance rather than
            // RS232Protocols[0].
            _rs232port0 = new RS232Protocol(null, PROTOCOL_TYPE.NONE);
            _rs232port1 = new RS232Protocol(null, PROTOCOL_TYPE.NONE);
            _rs232port2 = new RS232Protocol(null, PROTOCOL_TYPE.NONE);
            _rs232port3 = new RS232Protocol(null, PROTOCOL_TYPE.NONE);

            SensorSwitchSetup = Enum.GetValues(typeof(DISCRETE_INPUTS_SENSE)).Cast<DISCRETE_INPUTS_SENSE>().ToList();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when a handler is attached.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
