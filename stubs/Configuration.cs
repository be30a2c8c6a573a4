// Stand-in for the host's configuration (JalviRel.Configuration, JalviRel.Core): the config reader
// (key to text) and the config directory.
using System.Collections.Generic;

namespace JalviRel.Configuration
{
    public interface IConfigReader
    {
        bool HasValue(string key);
        string this[string key] { get; }
    }

    public class ConfigReader : IConfigReader
    {
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public bool HasValue(string key)
        {
            return Values.ContainsKey(key);
        }

        public string this[string key]
        {
            get { return Values[key]; }
        }
    }
}

namespace JalviRel.Core
{
    public interface IConfigContext
    {
        string ConfigDirectory { get; }
    }

    public class ConfigContext : IConfigContext
    {
        public string ConfigDirectory { get; set; }
    }
}
