/*
 * One named string value, used for an entity's metadata entries.
 */
using System;
using System.Xml.Serialization;

namespace LorreTro.CBT.Service
{
    public class KeyValueItem
    {
        public String Key { get; set; }
        public String Value { get; set; }
    }
}
