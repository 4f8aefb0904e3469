using System.Collections.Generic;

namespace VELNORA.Model
{
    /// <summary>
    /// A contact of the mail client as the sync reads and writes it: its sync key, its display
    /// name and its fields by the mail client's property names.
    /// </summary>
    public class OutlookContact
    {
        public OutlookContact(string key, string name, IDictionary<string, string> fields)
        {
            this.Key = key;
            this.Name = name;
            this.Fields = fields;
        }

        public string Key { get; private set; }

        public string Name { get; private set; }

        public IDictionary<string, string> Fields { get; private set; }
    }
}
