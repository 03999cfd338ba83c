namespace dalsavik.Config
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using Newtonsoft.Json;

    /// <summary>
    /// The settings of one cfg file: "key=value" lines, "#" starts a comment line. A missing key
    /// reads as "".
    /// </summary>
    public class GTServiceConfig : Dictionary<string, string>
    {
        public GTServiceConfig() : this("gt_service_main.cfg")
        {
        }

        /// <summary>
        /// Reads conf/fileName; an absolute path stays as it is. A missing file leaves the
        /// settings empty.
        /// </summary>
        public GTServiceConfig(string fileName)
        {
            var path = Path.Combine("conf", fileName);
            if (!File.Exists(path)) return;

            foreach (var line in File.ReadAllLines(path))
            {
                var trimmed = line.Trim();
                var equals = trimmed.IndexOf('=');
                if (trimmed.StartsWith("#") || equals <= 0) continue;
                base[trimmed.Substring(0, equals).Trim()] = trimmed.Substring(equals + 1).Trim();
            }

            ConfRight = !string.IsNullOrWhiteSpace(this["service.type"]) &&
                        !string.IsNullOrWhiteSpace(this["service.rest.port"]);
        }

        [JsonConstructor]
        public GTServiceConfig(IDictionary<string, string> other) : base(other)
        {
        }

        public static string AdminPwd => Current["service.admin.password"];

        public static string BaseUrl => Current["service.main.url"];

        public static string ComputerName => Environment.MachineName;

        public static bool IsDevelop => Current["service.develop"] == "1";

        public bool ConfRight { get; }

        public bool IsMain => this["service.type"].Equals("main", StringComparison.OrdinalIgnoreCase);

        private static GTServiceConfig Current => GTGlobals.Instance.Config ?? new GTServiceConfig(new Dictionary<string, string>());

        public new string this[string key]
        {
            get => TryGetValue(key, out var value) ? value : string.Empty;
            set => base[key] = value;
        }

        /// <summary>
        /// Lower-case hex SHA-256 of the UTF-8 text; service.admin.password holds this of the
        /// admin password.
        /// </summary>
        public static string GenerateHash(string text)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
