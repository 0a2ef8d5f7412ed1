/*
 * Holds optional display settings for one configuration entry: visibility, order, display name,
 * category and an acceptable range given as a pair of objects.
 */
using System.Collections.Generic;

namespace ZendeTra
{
    public sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable { get; set; }

        public int? Order { get; set; }

        public string DispName { get; set; }

        public string Category { get; set; }

        public KeyValuePair<object, object>? AcceptableValueRange { get; set; }
    }
}
