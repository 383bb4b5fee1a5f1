/*
 * Holds a name and value pair that DataContractSerializer writes as a DisplayItem element with no
 * XML namespace.
 */
using System.Runtime.Serialization;

namespace Ixtelin.UpdateManager
{
    [DataContract(Name = "DisplayItem", Namespace = "")]
    public class DisplayItem
    {
        /// <summary>
        /// Order 11 and 12 place ItemName before ItemValue when serialized.
        /// </summary>
        [DataMember(Name = "ItemName", Order = 11)]
        public string ItemName { get; set; }

        [DataMember(Name = "ItemValue", Order = 12)]
        public string ItemValue { get; set; }

        public DisplayItem(string itemName, string itemValue)
        {
            this.ItemName = itemName;
            this.ItemValue = itemValue;
        }
    }
}
