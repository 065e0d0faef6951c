// Stand-in for Windows' WMI (System.Management), which Mono does not implement. The repository is a
// folder on disk named by WMI_REPOSITORY: namespace root\wmi is the folder root/wmi under it, and a
// class exists when its folder exists. Each file that appears in an event class's folder is one event
// (its bytes are the event's Data); a method call appends a line to calls.txt in its class's folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public enum ManagementStatus
    {
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
    }

    public class ManagementException : SystemException
    {
        private readonly ManagementStatus m_errorCode;

        internal ManagementException(ManagementStatus errorCode, string what)
            : base(errorCode + ": " + what)
        {
            m_errorCode = errorCode;
        }

        public ManagementStatus ErrorCode
        {
            get { return m_errorCode; }
        }
    }

    internal static class Repository
    {
        // The folder of a namespace, or of a class in it; throws as WMI does when either is missing.
        internal static string Folder(string scope, string className)
        {
            string root = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            string path = (root == null) ? null : Path.Combine(root, scope.TrimStart('\\', '.').Replace('\\', '/'));
            if (path == null || !Directory.Exists(path))
            {
                throw new ManagementException(ManagementStatus.InvalidNamespace, scope);
            }
            if (className != null)
            {
                path = Path.Combine(path, className);
                if (!Directory.Exists(path))
                {
                    throw new ManagementException(ManagementStatus.InvalidClass, className);
                }
            }
            return path;
        }
    }

    public class ManagementScope
    {
        internal readonly string Path;

        public ManagementScope(string path)
        {
            Path = path;
        }
    }

    public class WqlEventQuery
    {
        internal readonly string EventClassName;

        public WqlEventQuery(string eventClassName)
        {
            EventClassName = eventClassName;
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A property that was never set throws KeyNotFoundException from the dictionary in this
        /// stub; System.Management throws a ManagementException for an unknown property instead.
        /// </summary>
        public object this[string propertyName]
        {
            get { return m_properties[propertyName]; }
            internal set { m_properties[propertyName] = value; }
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        private readonly ManagementBaseObject m_newEvent;

        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            m_newEvent = newEvent;
        }

        public ManagementBaseObject NewEvent
        {
            get { return m_newEvent; }
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private readonly ManagementScope m_scope;
        private readonly WqlEventQuery m_query;
        private Thread m_thread;
        private volatile bool m_stop;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            m_scope = scope;
            m_query = query;
        }

        public void Start()
        {
            string folder = Repository.Folder(m_scope.Path, m_query.EventClassName);
            // Files already there when the watch begins are old, not events that arrive now.
            HashSet<string> old = new HashSet<string>(Directory.GetFiles(folder));
            m_stop = false;
            m_thread = new Thread(delegate () { Watch(folder, old); });
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        private void Watch(string folder, HashSet<string> old)
        {
            while (!m_stop)
            {
                string[] files = Directory.GetFiles(folder);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    if (m_stop || old.Contains(file))
                    {
                        continue;
                    }
                    ManagementBaseObject newEvent = new ManagementBaseObject();
                    newEvent["Data"] = File.ReadAllBytes(file);
                    File.Delete(file);
                    EventArrivedEventHandler handler = EventArrived;
                    if (handler != null)
                    {
                        handler(this, new EventArrivedEventArgs(newEvent));
                    }
                }
                Thread.Sleep(20);
            }
        }

        public void Stop()
        {
            m_stop = true;
            if (m_thread != null && m_thread != Thread.CurrentThread)
            {
                m_thread.Join();
            }
            m_thread = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }

    public class EnumerationOptions
    {
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly int m_count;

        internal ManagementObjectCollection(int count)
        {
            m_count = count;
        }

        /// <summary>
        /// Only a count is kept, so this collection cannot be enumerated, unlike
        /// System.Management's, which yields the objects found.
        /// </summary>
        public int Count
        {
            get { return m_count; }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex MetaClassQuery = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+META_CLASS\s+WHERE\s+__CLASS\s*=\s*[""'](\w+)[""']\s*$", RegexOptions.IgnoreCase);
        private readonly string m_scope;
        private readonly string m_query;

        /// <summary>
        /// The options argument is ignored in this stub, unlike System.Management, which applies it
        /// to the query.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString, EnumerationOptions options)
        {
            m_scope = scope;
            m_query = queryString;
        }

        // Only class definitions are kept, so only META_CLASS queries can be answered.
        public ManagementObjectCollection Get()
        {
            Match match = MetaClassQuery.Match(m_query ?? string.Empty);
            if (!match.Success)
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, m_query);
            }
            string folder = Repository.Folder(m_scope, null);
            return new ManagementObjectCollection(Directory.Exists(Path.Combine(folder, match.Groups[1].Value)) ? 1 : 0);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass
    {
        private readonly string m_scope;
        private readonly string m_className;

        /// <summary>
        /// The options argument is ignored in this stub.
        /// </summary>
        public ManagementClass(string scope, string className, ObjectGetOptions options)
        {
            m_scope = scope;
            m_className = className;
        }

        /// <summary>
        /// Always returns null and only records the call as a line. System.Management returns the
        /// method's result object and writes output parameters back into args.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            string folder = Repository.Folder(m_scope, m_className);
            string line = (args == null) ? methodName : methodName + " " + string.Join(" ", args);
            File.AppendAllText(Path.Combine(folder, "calls.txt"), line + Environment.NewLine);
            return null;
        }
    }

    public class ObjectGetOptions
    {
    }
}
