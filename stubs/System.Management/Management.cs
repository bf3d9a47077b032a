// Stand-in for WMI (the framework's System.Management, which Mono does not implement): the
// scope, query, searcher, collection and object types the plug-ins use. Queries are answered
// from the instance repository (see WmiRepository).
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    /// <summary>Credentials for a connection; the local repository needs none.</summary>
    public class ConnectionOptions
    {
    }

    /// <summary>
    /// A WMI namespace path, such as root\cimv2 (the default) or \\machine\root\SecurityCenter2.
    /// </summary>
    public class ManagementScope
    {
        public string Path { get; }

        public ManagementScope() : this(@"root\cimv2")
        {
        }

        public ManagementScope(string path) : this(path, null)
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = path;
        }
    }

    public class ObjectQuery
    {
        public string QueryString { get; }

        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope ?? new ManagementScope();
            _query = query;
        }

        public ManagementObjectSearcher(string scope, string queryString)
            : this(new ManagementScope(scope), new ObjectQuery(queryString))
        {
        }

        /// <summary>Runs the WQL query over the scope's namespace.</summary>
        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(WmiRepository.Query(_scope.Path, _query?.QueryString));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : ICollection, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public bool IsSynchronized => false;

        public object SyncRoot => this;

        public void CopyTo(Array array, int index) => ((ICollection)_objects).CopyTo(array, index);

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(_objects);

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementObject> _objects;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                _objects = objects;
            }

            /// <summary>Throws before the first MoveNext and after the last instance.</summary>
            public ManagementBaseObject Current
            {
                get
                {
                    if (_index < 0 || _index >= _objects.Count)
                    {
                        throw new InvalidOperationException("The enumerator is not positioned on an instance.");
                    }
                    return _objects[_index];
                }
            }

            object IEnumerator.Current => Current;

            public bool MoveNext() => ++_index < _objects.Count;

            public void Reset() => _index = -1;

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly string _className;
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(string className, Dictionary<string, object> properties)
        {
            _className = className;
            _properties = properties;
        }

        /// <summary>
        /// The property's value (null when it has none); a property that the class does not have
        /// or the query did not select throws, as WMI's "Not found".
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                if (propertyName == null || !_properties.TryGetValue(propertyName, out var value))
                {
                    throw new ManagementException($"Not found: {_className}.{propertyName}");
                }
                return value;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, Dictionary<string, object> properties) : base(className, properties)
        {
        }
    }
}
