using Mono.Nat;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace gimmeports_gui
{
    /// <summary>
    /// The main window: the applications that hold ports, and the ports mapped on the router for them
    /// </summary>
    public partial class Form1 : Form
    {
        /// <summary>
        /// The router, once discovery has found one
        /// </summary>
        public static INatDevice? device;
        public static Dictionary<int, Mapping> tcpMappings = new();  // Mappings the router holds, by TCP port
        public static Dictionary<int, Mapping> udpMappings = new();  // Mappings the router holds, by UDP port
        public Config config;
        public int defaultTTL = 3600;   // Lease of a mapping, in seconds
        public Dictionary<int, int> tcpPortsToPIDs = new();    // Owner of each TCP port
        public HashSet<RegisteredProcess> monitoredProcesses = new();   // The watched processes
        public Dictionary<int, RegisteredProcess> processes = new();    // Every process listed, by PID
        /// <summary>
        /// Where the config is kept between runs, in the user's application-data folder
        /// </summary>
        private readonly string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GimmePorts", "config.json");

        public Form1()
        {
            // Set before anything creates a RegisteredProcess, as they all reach the window through it.
            RegisteredProcess.parentForm = this;
            config = File.Exists(configPath) ? JsonSerializer.Deserialize<Config>(File.ReadAllText(configPath))! : new();
            InitializeComponent();
            ClientSize = config.ClientSize;
            AutoTrackBox.Checked = config.AutoTrack;
            DoNotAutoRouteBox.Checked = config.DoNotAutoRoute;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            NatUtility.DeviceFound += DeviceFound;
            NatUtility.StartDiscovery();
            RefreshTimer_Tick(sender, e);
            RefreshTimer.Start();
        }

        /// <summary>
        /// Takes the first router found, and maps the ports of the watched processes that waited for it
        /// </summary>
        internal void DeviceFound(object? sender, DeviceEventArgs e)
        {
            // Discovery reports on its own threads, and the lists belong to the UI thread.
            BeginInvoke(new Action(() =>
            {
                if (device is null)
                {
                    device = e.Device;
                    Console.Out.WriteLine("Gimmeports: Found router: protocol= {0}, endpoint={1}", device.NatProtocol, device.DeviceEndpoint);
                    foreach (RegisteredProcess process in monitoredProcesses)
                    {
                        process.Dirty = true;
                    }
                }
            }));
        }

        /// <summary>
        /// Hands each port that netstat lists as listening to the process that owns it, or to the
        /// watched process that started that one. Takes back the ports no longer listed, and drops
        /// the processes that have exited.
        /// </summary>
        internal void RefreshTimer_Tick(object sender, EventArgs e)
        {
            List<RegisteredProcess> parents = monitoredProcesses.ToList();
            foreach (RegisteredProcess parent in parents)
            {
                parent.PopulateChildren();
            }
            HashSet<(RegisteredProcess, string, int)> seen = new();
            using Process netstat = Process.Start(new ProcessStartInfo("netstat", "-ano") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
            string? line;
            while ((line = netstat.StandardOutput.ReadLine()) is not null)
            {
                // Proto, Local Address, Foreign Address, State (TCP only), PID
                string[] fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if ((fields.Length == 5 && fields[0] == "TCP" && fields[3] == "LISTENING") || (fields.Length == 4 && fields[0] == "UDP"))
                {
                    int pid = int.Parse(fields[fields.Length - 1]);
                    int port = int.Parse(fields[1].Substring(fields[1].LastIndexOf(':') + 1));
                    RegisteredProcess? owner = parents.FirstOrDefault(parent => parent.children.Contains(pid)) ?? processes.GetValueOrDefault(pid) ?? Register(pid);
                    if (owner is not null && seen.Add((owner, fields[0], port)))
                    {
                        if (fields[0] == "TCP")
                        {
                            owner.AddTCP(port);
                        }
                        else
                        {
                            owner.AddUDP(port);
                        }
                    }
                }
            }
            foreach (RegisteredProcess registered in processes.Values.ToList())
            {
                foreach (int port in registered.GetTCP().Where(port => !seen.Contains((registered, "TCP", port))))
                {
                    registered.DelTCP(port);
                }
                foreach (int port in registered.GetUDP().Where(port => !seen.Contains((registered, "UDP", port))))
                {
                    registered.DelUDP(port);
                }
                if (registered.process.HasExited)
                {
                    // Its path stays in ProcessPathsToPersist, so it is watched again when it next opens a port.
                    registered.Watched = false;
                    AppList.Items.Remove(registered.appListItem);
                    processes.Remove(registered.process.Id);
                }
            }
            foreach (RegisteredProcess monitored in monitoredProcesses)
            {
                UpdateLeases(monitored.TCPListViews, tcpMappings, monitored.RegisterTCP);
                UpdateLeases(monitored.UDPListViews, udpMappings, monitored.RegisterUDP);
            }
        }

        /// <summary>
        /// Shows the seconds left on the mapping of each row, and renews a mapping that would expire
        /// before the next refresh
        /// </summary>
        private void UpdateLeases(Dictionary<int, ListViewItem> rows, Dictionary<int, Mapping> mappings, Func<int, bool> register)
        {
            foreach (KeyValuePair<int, ListViewItem> row in rows)
            {
                if (mappings.TryGetValue(row.Key, out Mapping expiring) && expiring.Expiration < DateTime.Now.AddMilliseconds(RefreshTimer.Interval))
                {
                    mappings.Remove(row.Key);
                    register(row.Key);
                }
                Mapping? mapping = mappings.GetValueOrDefault(row.Key);
                row.Value.SubItems[3].Text = mapping is not null ? (mapping.Expiration - DateTime.Now).TotalSeconds.ToString() : "N/A";
            }
        }

        /// <summary>
        /// Lists a process that holds a port, watched when Auto Track is on or its path was kept
        /// </summary>
        /// <returns> The process, or null when it ended after netstat listed it</returns>
        private RegisteredProcess? Register(int pid)
        {
            try
            {
                Process process = Process.GetProcessById(pid);
                string path = process.ProcessName;
                try
                {
                    path = process.MainModule.FileName;
                }
                catch (Win32Exception)
                {
                    // Another user's or a protected process: its name stands for its path.
                }
                if (File.Exists(path) && !ProcessIcons.Images.ContainsKey(path))
                {
                    ProcessIcons.Images.Add(path, Icon.ExtractAssociatedIcon(path));
                }
                ListViewItem item = new(new string[] { pid.ToString(), process.ProcessName, path }) { ImageKey = path };
                AppList.Items.Add(item);
                RegisteredProcess registered = new(process, path, config.AutoTrack || config.ProcessPathsToPersist.Contains(path), new(), new(), item);
                processes.Add(pid, registered);
                ResizeColumnHeaders(AppList);
                return registered;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Watches or unwatches the applications of the selected rows, and keeps the paths of the watched ones
        /// </summary>
        internal void AppList_DoubleClick(object sender, EventArgs e)
        {
            foreach (ListViewItem item in AppList.SelectedItems)
            {
                RegisteredProcess registered = processes[int.Parse(item.Text)];
                registered.Watched = !registered.Watched;
                if (registered.Watched)
                {
                    config.ProcessPathsToPersist.Add(registered.path);
                }
                else
                {
                    config.ProcessPathsToPersist.Remove(registered.path);
                }
            }
        }

        /// <summary>
        /// Blacklists the ports of the selected rows, deleting their mappings on the router, or
        /// allows them again, so that they are mapped again
        /// </summary>
        internal void PortMappingsList_DoubleClick(object sender, EventArgs e)
        {
            foreach (ListViewItem item in PortMappingsList.SelectedItems)
            {
                int port = int.Parse(item.SubItems[0].Text);
                RegisteredProcess registered = processes[int.Parse(item.SubItems[2].Text)];
                bool tcp = item.SubItems[1].Text == "TCP";
                HashSet<int> blacklist = tcp ? config.TCPBlacklist : config.UDPBlacklist;
                if (!blacklist.Remove(port))
                {
                    blacklist.Add(port);
                }
                // Yellow when blacklisted, mapped again when allowed; a deletion that then fails
                // turns the row dark orange.
                registered.Dirty = true;
                if (blacklist.Contains(port))
                {
                    if (tcp)
                    {
                        registered.DeregisterTCP(port);
                    }
                    else
                    {
                        registered.DeregisterUDP(port);
                    }
                }
            }
        }

        /// <summary>
        /// Sorts the list by the clicked column: ascending, or the other way when it is sorted by that
        /// column already
        /// </summary>
        internal void List_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            ListView list = (ListView)sender;
            ListViewItemComparer comparer = list.ListViewItemSorter as ListViewItemComparer ?? new();
            comparer.Sorting = comparer.Column == e.Column && comparer.Sorting is SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            comparer.Column = e.Column;
            list.ListViewItemSorter = comparer;
            list.Sort();
        }

        private void AutoTrackBox_CheckedChanged(object sender, EventArgs e)
        {
            config.AutoTrack = AutoTrackBox.Checked;
        }

        private void DoNotAutoRouteBox_CheckedChanged(object sender, EventArgs e)
        {
            config.DoNotAutoRoute = DoNotAutoRouteBox.Checked;
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            config.ClientSize = ClientSize;
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            File.WriteAllText(configPath, JsonSerializer.Serialize(config));
        }

        /// <summary>
        /// Fits each column of the list to its content and its header
        /// </summary>
        public void ResizeColumnHeaders(ListView list)
        {
            foreach (ColumnHeader column in list.Columns)
            {
                column.Width = -2;
            }
        }
    }
}
