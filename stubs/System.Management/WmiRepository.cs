// Stand-in for WMI (the framework's System.Management): the instance repository behind the
// queries. A folder (EVRITRA_WMI_DIR, by default state/wmi beside the running program) holds one
// folder per namespace (root/cimv2, root/Evritra, ...) and in it one file per class, <Class>.json:
// {"properties": {"Name": "<CIM type>", ...}, "instances": [{"Name": value, ...}, ...]}, the CIM
// types (uint16, uint32, string, boolean, ..., with [] for arrays) giving each value its .NET type.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    internal static class WmiRepository
    {
        public const string DirectoryVariable = "EVRITRA_WMI_DIR";

        /// <summary>
        /// Only SELECT of listed properties or * FROM one class is accepted, so a WHERE clause,
        /// which WMI would run, makes the match fail and the query throw as invalid.
        /// </summary>
        private static readonly Regex Wql = new Regex(@"^\s*SELECT\s+(?<props>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// A property declared with a CIM type missing from this table, such as a reference or an
        /// embedded object, throws when a non-null value is read, where WMI would return the value.
        /// </summary>
        private static readonly Dictionary<string, Type> CimTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            ["boolean"] = typeof(bool), ["string"] = typeof(string), ["datetime"] = typeof(string),
            ["char16"] = typeof(char), ["uint8"] = typeof(byte), ["sint8"] = typeof(sbyte),
            ["uint16"] = typeof(ushort), ["sint16"] = typeof(short), ["uint32"] = typeof(uint),
            ["sint32"] = typeof(int), ["uint64"] = typeof(ulong), ["sint64"] = typeof(long),
            ["real32"] = typeof(float), ["real64"] = typeof(double)
        };

        /// <summary>The instances of the query's class in the scope's namespace.</summary>
        public static List<ManagementObject> Query(string scopePath, string queryString)
        {
            var match = Wql.Match(queryString ?? "");
            if (!match.Success)
            {
                throw new ManagementException("Invalid query: " + queryString);
            }
            var className = match.Groups["class"].Value;
            var namespaceDir = FindEntry(RepositoryDirectory(), NamespaceParts(scopePath), true);
            if (namespaceDir == null)
            {
                throw new ManagementException("Invalid namespace: " + scopePath);
            }
            var classFile = FindEntry(namespaceDir, new[] { className + ".json" }, false);
            if (classFile == null)
            {
                throw new ManagementException("Invalid class: " + className);
            }

            var definition = JObject.Parse(File.ReadAllText(classFile));
            var types = ((JObject)definition["properties"])?.Properties().ToDictionary(p => p.Name, p => (string)p.Value, StringComparer.OrdinalIgnoreCase)
                        ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var selected = match.Groups["props"].Value.Trim() == "*"
                ? types.Keys.ToList()
                : match.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToList();
            var unknown = selected.FirstOrDefault(name => !types.ContainsKey(name));
            if (unknown != null)
            {
                throw new ManagementException("Invalid query: " + className + " has no property " + unknown);
            }

            var result = new List<ManagementObject>();
            foreach (var instance in (definition["instances"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in selected)
                {
                    var token = instance.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
                    values[name] = ToValue(token, types[name]);
                }
                result.Add(new ManagementObject(className, values));
            }
            return result;
        }

        private static string RepositoryDirectory()
        {
            var directory = Environment.GetEnvironmentVariable(DirectoryVariable);
            return string.IsNullOrEmpty(directory)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state", "wmi")
                : directory;
        }

        /// <summary>\\server\root\x and root\x both name the namespace root\x of this machine.</summary>
        private static string[] NamespaceParts(string scopePath)
        {
            var path = (scopePath ?? @"root\cimv2").Replace('/', '\\');
            // WMI would connect to the named server, but here no connection is made and the server
            // name is simply dropped.
            if (path.StartsWith(@"\\"))
            {
                var serverEnd = path.IndexOf('\\', 2);
                path = serverEnd < 0 ? "" : path.Substring(serverEnd + 1);
            }
            return path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Walks the path below the folder, names compared ignoring case as WMI does.</summary>
        private static string FindEntry(string directory, string[] parts, bool lastIsDirectory)
        {
            var current = directory;
            for (int i = 0; i < parts.Length; i++)
            {
                if (!Directory.Exists(current))
                {
                    return null;
                }
                var isDirectory = i < parts.Length - 1 || lastIsDirectory;
                var entries = isDirectory ? Directory.GetDirectories(current) : Directory.GetFiles(current);
                current = entries.FirstOrDefault(e => string.Equals(Path.GetFileName(e), parts[i], StringComparison.OrdinalIgnoreCase));
                if (current == null)
                {
                    return null;
                }
            }
            return parts.Length == 0 || (lastIsDirectory ? Directory.Exists(current) : File.Exists(current)) ? current : null;
        }

        private static object ToValue(JToken token, string cimType)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            var isArray = cimType.EndsWith("[]");
            if (!CimTypes.TryGetValue(isArray ? cimType.Substring(0, cimType.Length - 2) : cimType, out var type))
            {
                throw new ManagementException("Type mismatch: unknown CIM type " + cimType);
            }
            if (!isArray)
            {
                return token.ToObject(type);
            }
            var items = (JArray)token;
            var array = Array.CreateInstance(type, items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                array.SetValue(items[i].ToObject(type), i);
            }
            return array;
        }
    }
}
