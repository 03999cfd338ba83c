// Stand-in for WMI's Win32_Share (System.Management), which Mono does not implement: lists this
// machine's shares from a Samba-style configuration file, one [name] section with a
// "path = ..." line each ([global], [homes] and [printers] are not shares of a folder). The file
// is GTS_SMB_CONF when that is set, else /etc/samba/smb.conf; a missing file lists no share.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private readonly string _path;

        public ManagementClass(string path) { _path = path; }

        public IEnumerable<ManagementObject> GetInstances()
        {
            if (_path != "Win32_Share") throw new NotSupportedException(_path);
            var file = Environment.GetEnvironmentVariable("GTS_SMB_CONF") ?? "/etc/samba/smb.conf";
            if (!File.Exists(file)) yield break;

            string section = null;
            foreach (var raw in File.ReadAllLines(file))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                var equals = line.IndexOf('=');
                if (section == null || equals < 0 || !line.Substring(0, equals).Trim().Equals("path", StringComparison.OrdinalIgnoreCase)) continue;
                if (section == "global" || section == "homes" || section == "printers") continue;
                yield return new ManagementObject(section, line.Substring(equals + 1).Trim());
            }
        }

        public void Dispose() { }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(string name, string path)
        {
            _properties = new Dictionary<string, object> { { "Name", name }, { "Path", path } };
        }

        public object this[string propertyName] => _properties[propertyName];
    }
}
