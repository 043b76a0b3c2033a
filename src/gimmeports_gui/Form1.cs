using Mono.Nat;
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
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            NatUtility.DeviceFound += DeviceFound;
            NatUtility.StartDiscovery();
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
