using Mono.Nat;
using System.Collections.Immutable;
using System.Diagnostics;

namespace gimmeports_gui
{
    /// <summary>
    /// Represents an application running on the computer
    /// </summary>
    /// <remarks> May be outside the user's session and or have insufficient privledges to query</remarks>
    public class RegisteredProcess
    {
        /// <summary>
        /// The System Process object for the app
        /// </summary>
        public Process process;
        /// <summary>
        /// Backing field for Watched. It is written only as the last step of the Watched setter.
        /// </summary>
        private bool watched;   // Whether to manage the process's ports
        /// <summary>
        /// Shared by every instance. The constructor and AddTCP use it without a null check, so it
        /// must be set before any RegisteredProcess is created. While it is null, the Watched
        /// setter skips all list and router work.
        /// </summary>
        public static Form1 parentForm; // Do not set this
        public ListViewItem appListItem;    // Corresponding listview item
        public Dictionary<int, ListViewItem> TCPListViews;  // Corresponding TCP ports listview items
        public Dictionary<int, ListViewItem> UDPListViews;  // Corresponding UDP ports listview items
        private HashSet<int> TCP = new HashSet<int>();  // TCP ports that the app is using. Do not access these directly
        private HashSet<int> UDP = new HashSet<int>();  // UDP ports that the app is using. Do not access these directly
        public string path; // Full path to the app's executable
        private bool _dirty; // Whether this specific process has requested port changes since last commit
        public List<int> children;

        /// <summary>
        /// Constructor for a RegisteredProcess
        /// </summary>
        /// <param name="newProcess">The Process object corresponding to the application</param>
        /// <param name="fullPath"> The full path to the application's executable</param>
        /// <param name="isWatched"> Whether to manage the ports associated with teh app</param>
        /// <param name="newTCP"> TCP ports to be associated with the app</param>
        /// <param name="newUDP"> UDP ports to be associated with the app</param>
        /// <param name="newAppListItem"> The ListViewItem representing the process</param>
        public RegisteredProcess(Process newProcess, string fullPath, bool isWatched, HashSet<int> newTCP, HashSet<int> newUDP, ListViewItem newAppListItem, bool isDirty=true)
        {
            TCPListViews = new Dictionary<int, ListViewItem>();
            UDPListViews = new Dictionary<int, ListViewItem>();
            process = newProcess;
            TCP = newTCP;
            // Each TCP port is claimed for this process. A port already listed under another PID
            // is reassigned to this one, so the last process to register a port owns it. UDP ports
            // get no such entry.
            foreach (int port in TCP)
            {
                if (parentForm.tcpPortsToPIDs.ContainsKey(port))
                {
                    parentForm.tcpPortsToPIDs[port] = process.Id;
                }
                else
                {
                    parentForm.tcpPortsToPIDs.Add(port, process.Id);
                }

            }
            UDP = newUDP;
            appListItem = newAppListItem;
            path = fullPath;
            // Watched runs before Dirty. With isDirty true, the Dirty setter runs the Watched
            // setter again, so a watched process goes through registration twice. The second pass
            // finds the list items made by the first.
            Watched = isWatched;
            Dirty = isDirty;
        }

        /// <summary>
        /// Whether the process's port should be managed
        /// </summary>
        /// <remarks> Sets the color of the process's ListViewItem and associated port ListViewItems and adds/removes the process to the monitoredProcesses list accordingly. Also calls the appropriate Add/Remove port methods </remarks>
        public bool Watched
        {
            get { return watched; }
            set
            { 
                if (value)
                {
                    if (parentForm is not null)
                    {
                        appListItem.Group = parentForm.WatchedGroup;
                        parentForm.monitoredProcesses.Add(this);
                        foreach(int port in TCP)
                        {
                            // A port that already has a row is only recoloured, or its mapping is
                            // retried. No second row is created.
                            if (TCPListViews.ContainsKey(port))
                            {
                                if(parentForm.config.TCPBlacklist.Contains(port))
                                {
                                    TCPListViews[port].BackColor = Color.Yellow;
                                }
                                else if (Form1.tcpMappings.ContainsKey(port))
                                {
                                    TCPListViews[port].BackColor = Color.Green;
                                }
                                else
                                {
                                    RegisterTCP(port);
                                }
                            }
                            else
                            {
                                // With DoNotAutoRoute on, every port that gets a new row is
                                // blacklisted first. RegisterTCP then colours it yellow and refuses
                                // to map it, until it is allowed.
                                if(parentForm.config.DoNotAutoRoute)
                                {
                                    parentForm.config.TCPBlacklist.Add(port);
                                }
                                // Remaining-lifetime column. An expiration 90 s ahead shows as
                                // roughly "90" as a fractional double string. Ports with no
                                // recorded mapping show "N/A".
                                Mapping? mapping = Form1.tcpMappings.GetValueOrDefault(port);
                                ListViewItem item = new ListViewItem(new string[] { port.ToString(), "TCP", process.Id.ToString(), mapping is not null ? (mapping.Expiration - DateTime.Now).TotalSeconds.ToString() : "N/A", path }, parentForm.TCPGroup);
                                // Gray until RegisterTCP sets the final colour.
                                item.BackColor = Color.Gray;
                                item.ImageKey = path;
                                parentForm.PortMappingsList.Items.Add(item);
                                // Column widths are fitted only when the first row is added to an
                                // empty list.
                                if (parentForm.PortMappingsList.Items.Count == 1)
                                {
                                    parentForm.ResizeColumnHeaders(parentForm.PortMappingsList);
                                }
                                // The item must be in TCPListViews before RegisterTCP runs.
                                // RegisterTCP indexes TCPListViews[port] and would throw
                                // KeyNotFoundException otherwise.
                                TCPListViews.Add(port, item);
                                RegisterTCP(port);
                            }
                        }
                        foreach (int port in UDP)
                        {
                            if (UDPListViews.ContainsKey(port))
                            {
                                if (parentForm.config.UDPBlacklist.Contains(port))
                                {
                                    UDPListViews[port].BackColor = Color.Yellow;
                                }
                                else if (Form1.udpMappings.ContainsKey(port))
                                {
                                    UDPListViews[port].BackColor = Color.Green;
                                }
                                else
                                {
                                    RegisterUDP(port);
                                }
                            }
                            else
                            {
                                // Same as the TCP branch. The item is stored in UDPListViews
                                // before RegisterUDP indexes it.
                                if (parentForm.config.DoNotAutoRoute)
                                {
                                    parentForm.config.UDPBlacklist.Add(port);
                                }
                                Mapping? mapping = Form1.udpMappings.GetValueOrDefault(port);
                                ListViewItem item = new ListViewItem(new string[] { port.ToString(), "UDP", process.Id.ToString(), mapping is not null ? (mapping.Expiration - DateTime.Now).TotalSeconds.ToString() : "N/A", path }, parentForm.UDPGroup);
                                item.BackColor = Color.Gray;
                                item.ImageKey = path;
                                parentForm.PortMappingsList.Items.Add(item);
                                if (parentForm.PortMappingsList.Items.Count == 1)
                                {
                                    parentForm.ResizeColumnHeaders(parentForm.PortMappingsList);
                                }
                                UDPListViews.Add(port, item);
                                RegisterUDP(port);
                            }
                        }
                    }
                }
                else
                { 
                    if (parentForm is not null)
                    {
                        // Unwatching removes the rows from the list and forgets them, so a later
                        // watch lists the ports again.
                        appListItem.Group = parentForm.IgnoredGroup;
                        parentForm.monitoredProcesses.Remove(this);
                        foreach(ListViewItem item in TCPListViews.Values)
                        {
                            parentForm.PortMappingsList.Items.Remove(item);
                        }
                        foreach (ListViewItem item in UDPListViews.Values)
                        {
                            parentForm.PortMappingsList.Items.Remove(item);
                        }
                        TCPListViews.Clear();
                        UDPListViews.Clear();
                        foreach (int port in TCP)
                        {
                            // The entry leaves tcpMappings only after the router accepts the
                            // deletion. A failed delete is logged, and the mapping stays recorded.
                            Mapping? specificMapping = Form1.tcpMappings.GetValueOrDefault(port);
                            if (Form1.device is not null && specificMapping is not null)
                            {
                                try
                                {
                                    Console.Out.WriteLine("Gimmeports: Deleting mapping: protocol= {0}, public={1}, private={2}", specificMapping.Protocol, specificMapping.PublicPort, specificMapping.PrivatePort);
                                    Form1.device.DeletePortMap(specificMapping);
                                    Form1.tcpMappings.Remove(port);
                                }
                                catch
                                {
                                    Console.Out.WriteLine("Gimmeports: Couldn't delete mapping: protocol= {0}, public={1}, private={2}", specificMapping.Protocol, specificMapping.PublicPort, specificMapping.PrivatePort);
                                }
                            }
                        }
                        foreach (int port in UDP)
                        {
                            Mapping? specificMapping = Form1.udpMappings.GetValueOrDefault(port);
                            if (Form1.device is not null && specificMapping is not null)
                            {
                                try
                                {
                                    Console.Out.WriteLine("Gimmeports: Deleting Mapping: protocol= {0}, public={1}, private={2}", specificMapping.Protocol, specificMapping.PublicPort, specificMapping.PrivatePort);
                                    Form1.device.DeletePortMap(specificMapping);
                                    Form1.udpMappings.Remove(port);
                                }
                                catch
                                {
                                    Console.Out.WriteLine("Gimmeports: Couldn't delete mapping: protocol= {0}, public={1}, private={2}", specificMapping.Protocol, specificMapping.PublicPort, specificMapping.PrivatePort);
                                }
                            }
                        }
                    }
                }
                // Assigned last, so while the setter runs, Watched still returns the previous
                // value.
                watched = value;
            }
        }

        /// <summary>
        /// Whether this specific process has requested port changes since last commit
        /// </summary>
        /// <remarks>setting to true sets watched to its current value</remarks>
        public bool Dirty
        {
            get { return _dirty; }
            set
            {
                if (value)
                {
                    // Reapplying the current value reruns registration for every port. This is how
                    // ports added through AddTCP/AddUDP get mapped on a watched process. Setting
                    // false only clears the flag.
                    Watched = watched;
                }
                _dirty = value;
            }
        }

        /// <summary>
        /// Registers TCP port to the process
        /// </summary>
        /// <param name="port"> port to forward</param>
        public bool AddTCP(int port)
        {
            // A port already in the set returns false and changes nothing, including Dirty.
            bool wasAdded = TCP.Add(port);
            if (wasAdded)
            {
                if (parentForm.tcpPortsToPIDs.ContainsKey(port))
                {
                    parentForm.tcpPortsToPIDs[port] = process.Id;
                }
                else
                {
                    parentForm.tcpPortsToPIDs.Add(port, process.Id);
                }
                // Setting Dirty reapplies Watched, so on a watched process the new port is mapped
                // immediately.
                Dirty = true;
            }
            return wasAdded;
        }

        /// <summary>
        /// Registers UDP port to the process
        /// </summary>
        /// <param name="port"> port to forward</param>
        public bool AddUDP(int port)
        {
            // Unlike AddTCP, no port-to-PID entry is kept for UDP.
            bool wasAdded = UDP.Add(port);
            if (wasAdded)
            {
                Dirty = true;
            }
            return wasAdded;
        }

        /// <summary>
        /// Triggers TCP port mapping 
        /// </summary>
        /// <param name="tcpPort"></param>
        public bool RegisterTCP(int tcpPort)
        {
            // Returns true only when a new mapping was created. It returns false with no device,
            // when a mapping already exists, when blacklisted, or when the router refuses.
            // Requires TCPListViews to hold tcpPort.
            bool mappingDetected = Form1.tcpMappings.ContainsKey(tcpPort);
            if (Form1.device is not null && !mappingDetected)
            {
                if (parentForm.config.TCPBlacklist.Contains(tcpPort))
                {
                    TCPListViews[tcpPort].BackColor = Color.Yellow;
                    return false;
                }    
                // The public and private ports are the same number. The lease lasts defaultTTL,
                // and the description names the process so the mapping can be recognised on the
                // router.
                Mapping mapping = new Mapping(Protocol.Tcp, tcpPort, tcpPort, parentForm.defaultTTL, "Gimmeports TCP " + process.ProcessName);
                TCPListViews[tcpPort].BackColor = Color.Gray;
                try
                {
                    Console.Out.WriteLine("Gimmeports: Specific Mapping: protocol= {0}, public={1}, private={2}", mapping.Protocol, mapping.PublicPort, mapping.PrivatePort);
                    // The mapping returned by the router is the one stored in tcpMappings and
                    // later passed to DeletePortMap.
                    mapping = Form1.device.CreatePortMap(mapping);
                    Form1.tcpMappings.Add(tcpPort, mapping);
                    TCPListViews[tcpPort].BackColor = Color.Green;
                    return true;
                }
                catch
                {
                    Console.Out.WriteLine("Gimmeports: Couldn't get specific mapping: protocol= {0}, public={1}, private={2}", mapping.Protocol, mapping.PublicPort, mapping.PrivatePort);
                    // Red means creation failed. The port stays out of tcpMappings, so the next
                    // registration pass tries again.
                    TCPListViews[tcpPort].BackColor = Color.Red;
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Triggers TCP port deletion 
        /// </summary>
        /// <param name="tcpPort"></param>
        public bool DeregisterTCP(int tcpPort)
        {
            // Returns true only when the router deleted an existing mapping. Requires TCPListViews
            // to hold tcpPort.
            bool mappingDetected = Form1.tcpMappings.ContainsKey(tcpPort);
            if (Form1.device is not null && mappingDetected)
            { 
                Mapping mapping = Form1.tcpMappings[tcpPort];
                TCPListViews[tcpPort].BackColor = Color.Gray;
                try
                {
                    Console.Out.WriteLine("Gimmeports: Deleting mapping: protocol= {0}, public={1}, private={2}", mapping.Protocol, mapping.PublicPort, mapping.PrivatePort);
                    Form1.device.DeletePortMap(mapping);
                    Form1.tcpMappings.Remove(tcpPort);
                    // Yellow is the same colour as a blacklisted port: not forwarded.
                    TCPListViews[tcpPort].BackColor = Color.Yellow;
                    return true;
                }
                catch
                {
                    Console.Out.WriteLine("Gimmeports: Error: Couldn't delete mapping: protocol= {0}, public={1}, private={2}", mapping.Protocol, mapping.PublicPort, mapping.PrivatePort);
                    // Dark orange means the delete failed. The mapping stays in tcpMappings, so
                    // the router is still assumed to hold it.
                    TCPListViews[tcpPort].BackColor = Color.DarkOrange;
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Triggers UDP port mapping 
        /// </summary>
        /// <param name="udpPort"></param>
        public bool RegisterUDP(int udpPort)
        {
            bool mappingDetected = Form1.udpMappings.ContainsKey(udpPort);
            if (Form1.device is not null && !mappingDetected)
            {
                if(parentForm.config.UDPBlacklist.Contains(udpPort))
                {
                    // Blacklisted UDP ports are shown yellow and never sent to the router.
                    UDPListViews[udpPort].BackColor = Color.Yellow;
                    return false;
                }
                Mapping mapping = new Mapping(Protocol.Udp, udpPort, udpPort, parentForm.defaultTTL, "Gimmeports UDP " + process.ProcessName);
                UDPListViews[udpPort].BackColor = Color.Gray;
                try
                {
                    Console.Out.WriteLine("Gimmeports: Specific Mapping: protocol= {0}, public={1}, private={2}", mapping.Protocol, mapping.PublicPort, mapping.PrivatePort);
                    mapping = Form1.device.CreatePortMap(mapping);
                    Form1.udpMappings.Add(udpPort, mapping);
                    UDPListViews[udpPort].BackColor = Color.Green;
                    return true;
                }
                catch
                {
                    Console.Out.WriteLine("Gimmeports: Couldn't get specific mapping: protocol= {0}, public={1}, private={2}", mapping.Protocol, mapping.PublicPort, mapping.PrivatePort);
                    // Red means creation failed. The port is absent from udpMappings, so a later
                    // pass retries it.
                    UDPListViews[udpPort].BackColor = Color.Red;
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Triggers UDP port deletion 
        /// </summary>
        /// <param name="udpPort"></param>
        public bool DeregisterUDP(int udpPort)
        {
            bool mappingDetected = Form1.udpMappings.ContainsKey(udpPort);
            if (Form1.device is not null && mappingDetected)
            {
                Mapping mapping = Form1.udpMappings[udpPort];
                UDPListViews[udpPort].BackColor = Color.Gray;
                try
                {
                    Console.Out.WriteLine("Gimmeports: Deleting mapping: protocol= {0}, public={1}, private={2}", mapping.Protocol, mapping.PublicPort, mapping.PrivatePort);

                    Form1.device.DeletePortMap(mapping);
                    Form1.udpMappings.Remove(udpPort);
                    // Yellow marks the port as no longer forwarded.
                    UDPListViews[udpPort].BackColor = Color.Yellow;
                    return true;
                }
                catch
                {
                    Console.Out.WriteLine("Gimmeports: Error: Couldn't delete mapping: protocol= {0}, public={1}, private={2}", mapping.Protocol, mapping.PublicPort, mapping.PrivatePort);
                    // Dark orange means the delete failed, and the mapping remains in udpMappings.
                    UDPListViews[udpPort].BackColor = Color.DarkOrange;
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Like AddTCP, but removes the port and deletes its mapping
        /// </summary>
        /// <param name="port"></param>
        public bool DelTCP(int port)
        {
            bool wasRemoved = TCP.Remove(port);
            if (wasRemoved)
            {
                // The PID entry is dropped whether or not the router deletion below succeeds.
                parentForm.tcpPortsToPIDs.Remove(port);
                Mapping? specificMapping = Form1.tcpMappings.GetValueOrDefault(port);
                if (Form1.device is not null && specificMapping is not null)
                {
                    try
                    {
                        Console.Out.WriteLine("Gimmeports: Deleting Mapping: protocol= {0}, public={1}, private={2}", specificMapping.Protocol, specificMapping.PublicPort, specificMapping.PrivatePort);
                        Form1.device.DeletePortMap(specificMapping);
                        Form1.tcpMappings.Remove(port);
                    }
                    catch
                    {
                        Console.Out.WriteLine("Gimmeports: Couldn't delete mapping protocol= {0}, public={1}, private={2}", specificMapping.Protocol, specificMapping.PublicPort, specificMapping.PrivatePort);
                    }

                }
                // The row and its TCPListViews entry go once no mapping for the port remains.
                // After a failed router deletion, both stay. A process never watched has no row.
                if (parentForm is not null && !Form1.tcpMappings.ContainsKey(port) && TCPListViews.ContainsKey(port))
                {
                    if (parentForm.PortMappingsList.Items.Contains(TCPListViews[port]))
                    {
                        parentForm.PortMappingsList.Items.Remove(TCPListViews[port]);
                    }
                    TCPListViews.Remove(port);
                }
                Dirty = true;
            }
            return wasRemoved;
        }

        /// <summary>
        /// Like AddUDP, but removes the port and deletes its mapping
        /// </summary>
        /// <param name="port"></param>
        public bool DelUDP(int port)
        {
            bool wasRemoved = UDP.Remove(port);
            if (wasRemoved)
            {
                Mapping? specificMapping = Form1.udpMappings.GetValueOrDefault(port);
                if (Form1.device is not null && specificMapping is not null)
                {
                    try
                    {
                        Console.Out.WriteLine("Gimmeports: Deleting Mapping: protocol= {0}, public={1}, private={2}", specificMapping.Protocol, specificMapping.PublicPort, specificMapping.PrivatePort);
                        Form1.device.DeletePortMap(specificMapping);
                        Form1.udpMappings.Remove(port);
                    }
                    catch
                    {
                        Console.Out.WriteLine("Gimmeports: Couldn't delete mapping protocol= {0}, public={1}, private={2}", specificMapping.Protocol, specificMapping.PublicPort, specificMapping.PrivatePort);
                    }

                }
                // The row and its UDPListViews entry go once no mapping for the port remains.
                // After a failed router deletion, both stay. A process never watched has no row.
                if (parentForm is not null && !Form1.udpMappings.ContainsKey(port) && UDPListViews.ContainsKey(port))
                {
                    if (parentForm.PortMappingsList.Items.Contains(UDPListViews[port]))
                    {
                        parentForm.PortMappingsList.Items.Remove(UDPListViews[port]);
                    }
                    UDPListViews.Remove(port);
                }
                Dirty = true;
            }
            return wasRemoved;
        }

        /// <summary>
        /// Returns the TCP ports that the app is associated with 
        /// </summary>
        /// <returns> The TCP ports that the app is associated with</returns>
        public ImmutableHashSet<int> GetTCP() { 
            // Returns a snapshot copy. Callers cannot change the private set, and later additions
            // do not appear in it.
            return TCP.ToImmutableHashSet();
        }

        /// <summary>
        /// Returns the UDP ports that the app is associated with 
        /// </summary>
        /// <returns> The UDP ports that the app is associated with</returns>
        public ImmutableHashSet<int> GetUDP()
        {
            return UDP.ToImmutableHashSet();
        }

        /// <summary>
        /// Get the relevant children of the process
        /// </summary>
        public void PopulateChildren()
        {
            // Replaces the previous list on each call.
            children = process.GetChildProcesses();
        }
    }
}
