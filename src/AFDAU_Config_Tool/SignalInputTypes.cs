/*
 * Defines small configuration models: a discrete sensor input with inversion and debounce
 * settings, an asset configuration type, and an on/off legacy load cell protocol. Each shows its
 * name through ToString while the name stays out of JSON. DiscreteSensor raises PropertyChanged
 * from every setter, so bound views follow every change, including those made by Clear.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

#pragma warning disable IDE1006 // Naming Styles

namespace AFDAU_Config_Tool
{
    public class DiscreteSensor : INotifyPropertyChanged
    {
        [JsonIgnore]
        public string Name { get; set; }
        uint default_debounce { get; set; }
        DISCRETE_INPUTS input { get; set; }
        bool sense { get; set; }
        uint debounce { get; set; }
        bool debounce_editable { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public DiscreteSensor(string name, uint default_debounce, bool debounce_editable)
        {
            this.Name = name;
            this.default_debounce = default_debounce;
            this.debounce_editable = debounce_editable;
            // Clear runs last because the Debounce setter it calls reads default_debounce and
            // debounce_editable, which must already be set.
            Clear();
        }


        [JsonPropertyName("INPUT")]
        public DISCRETE_INPUTS Input
        {
            get { return input; }
            set
            {
                input = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Inversion is stored in the sense field and serialized as SENSE.
        /// </summary>
        [JsonPropertyName("SENSE")]
        public bool isInverted
        {
            get { return sense; }
            set
            {
                sense = value;
                OnPropertyChanged();
            }
        }

        [JsonPropertyName("DEBOUNCE")]
        public uint Debounce
        {
            get { return debounce; }
            set
            {
                // A non-editable sensor always keeps its default: with a default of 50, assigning
                // 10 still leaves 50, and PropertyChanged is raised either way.
                if (debounce_editable)
                    debounce = value;
                else
                    debounce = default_debounce;
                OnPropertyChanged();

            }
        }

        /// <summary>
        /// Resets through the public setters rather than the fields, so one PropertyChanged is
        /// raised for each of Input, isInverted and Debounce.
        /// </summary>
        public void Clear()
        {
            Input = DISCRETE_INPUTS.NONE;
            isInverted = false;
            Debounce = default_debounce;
        }
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setting Debounce reports
        /// "Debounce".
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }


    }
    public class AssetConfiguration
    {
        [JsonIgnore]
        public string Name { get; set; }
        public ASSET_CONFIG_TYPE Type { get; set; }
        public AssetConfiguration()
        {
            Name = null;
            Type = ASSET_CONFIG_TYPE.NONE;
        }

        public AssetConfiguration(string name, ASSET_CONFIG_TYPE type)
        {
            Name = name;
            Type = type;
        }
        public override string ToString()
        {
            return Name;
        }
    }
    public class LegacyLoadCellProtocol
    {
        [JsonIgnore]
        public string Name { get; set; }


        [JsonPropertyName("ENABLED")]
        public bool Enabled { get; set; }

        public LegacyLoadCellProtocol(string name)
        {
            Name = name;
            Enabled = false;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
