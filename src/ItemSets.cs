/*
 * Defines the shape of the saved armour-set JSON file: a root object whose "ItemSets" array holds
 * named sets of five uint armour values, which Program reads and rewrites as a whole.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MHWTransmog
{
    public class ItemSets
    {
        [JsonProperty("ItemSets")]
        public List<ItemSet> Sets { get; set; } = new List<ItemSet>();
    }

    public class ItemSet
    {
        public string SetName { get; set; }

        public uint Head { get; set; }
        public uint Arms { get; set; }
        public uint Body { get; set; }
        public uint Waist { get; set; }
        public uint Legs { get; set; }
        public FacialData FacialData { get; set; }
    }

    public class FacialData
    {
    }
}
