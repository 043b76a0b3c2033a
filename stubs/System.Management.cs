// Stand-in for the WMI classes that ProcessExtensions.GetChildProcesses calls, for Linux, where
// Mono's System.Management throws NotImplementedException. It answers the one query that is run,
// "SELECT ProcessId FROM Win32_Process Where ParentProcessID=N", from /proc. The csproj compiles it
// in place of System.Management when it is not building on Windows.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    /// <summary>
    /// Runs the query for the children of the process named after its last '='
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly int parentId;

        public ManagementObjectSearcher(string query)
        {
            parentId = int.Parse(query.Substring(query.LastIndexOf('=') + 1));
        }

        /// <summary>
        /// The processes whose parent is the one asked for
        /// </summary>
        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection children = new();
            foreach (string directory in Directory.GetDirectories("/proc"))
            {
                if (uint.TryParse(Path.GetFileName(directory), out uint processId))
                {
                    try
                    {
                        // "pid (name) state ppid ...": the name may hold spaces, so fields are counted after its ')'.
                        string stat = File.ReadAllText(directory + "/stat");
                        if (int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]) == parentId)
                        {
                            children.Add(new(processId));
                        }
                    }
                    catch (IOException)
                    {
                        // The process ended while it was read.
                    }
                }
            }
            return children;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One process of the answer, holding its ProcessId
    /// </summary>
    public class ManagementObject
    {
        private readonly uint processId;

        public ManagementObject(uint processId)
        {
            this.processId = processId;
        }

        public object this[string propertyName] => processId;
    }
}
