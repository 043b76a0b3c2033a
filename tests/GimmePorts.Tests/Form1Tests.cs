/*
 * Exercises Form1 end to end. Each test builds a fresh window, sometimes shows it, drives it by
 * calling its handlers directly, and checks the lists, row colours and the requests recorded by
 * RouterDouble. Refresh stands in for the 5-second timer. Listen and StartListener open real
 * sockets, so netstat reports them during a refresh. Tests that never call Show still get list
 * rows, but not a window handle.
 */
using gimmeports_gui;
using Mono.Nat;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Form1 and RegisteredProcess share static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GimmePorts.Tests
{
    /// <summary>
    /// The jobs, through a Form1 made as GimmePorts.Main makes it, with RouterDouble as the router
    /// </summary>
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// Constructing it repoints the static RegisteredProcess.parentForm, so every
        /// RegisteredProcess a test creates reports to this window.
        /// </summary>
        private readonly Form1 form;
        /// <summary>
        /// Records each mapping request as "Tcp N" or "Udp N" in Created and Deleted; setting
        /// Refuse makes the requests fail.
        /// </summary>
        private readonly RouterDouble router = new();

        public Form1Tests()
        {
            // Each test starts with no saved config, no router and no mappings.
            string configHome = Path.Combine(Path.GetTempPath(), "gimmeports-tests");
            if (Directory.Exists(configHome))
            {
                Directory.Delete(configHome, true);
            }
            // On Linux, .NET resolves the ApplicationData folder from XDG_CONFIG_HOME, so the
            // config path that Form1 computes as it is built lies under this emptied temp folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            // These three are static, so a router or mappings left by the previous test would
            // otherwise carry over.
            Form1.device = null;
            Form1.tcpMappings.Clear();
            Form1.udpMappings.Clear();
            // Built last, after the variable is set, because the constructor reads any saved
            // config.
            form = new();
        }

        public void Dispose()
        {
            form.Dispose();
        }

        /// <summary>
        /// Shows the form, which starts router discovery. Discovery runs for good, so it starts outside
        /// xunit's context, which would wait for it.
        /// </summary>
        private void Show()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            // Showing raises Load, which also runs one refresh at once, so ports already listening
            // are listed without a call to Refresh.
            form.Show();
        }

        /// <summary>
        /// The test's own process, unwatched, holding one TCP and one UDP port
        /// </summary>
        private static RegisteredProcess Own(int tcpPort, int udpPort)
        {
            // The last argument is the AppList row, which is never added to AppList. The object is
            // not put in form.processes either, so a refresh never takes its two ports back.
            return new(Process.GetCurrentProcess(), "own", false, new() { tcpPort }, new() { udpPort }, new());
        }

        /// <summary>
        /// A TCP port of the test's own process, listening
        /// </summary>
        private static TcpListener Listen(out int port)
        {
            // Port 0 lets the system pick a free port, so tests never clash on a fixed number.
            TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return listener;
        }

        /// <summary>
        /// Starts a child process that listens on a TCP port of its own, and waits until it does
        /// </summary>
        private static Process StartListener(out int port)
        {
            // Requires python3 on the PATH. The child binds port 0, prints the port it got, then
            // blocks reading its redirected stdin, so it keeps listening until killed.
            Process child = Process.Start(new ProcessStartInfo("python3", "-c \"import socket, sys; s = socket.socket(); s.bind(('127.0.0.1', 0)); s.listen(); print(s.getsockname()[1], flush=True); sys.stdin.read()\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // The print comes after listen(), so once this line is read the port is already
            // listening.
            port = int.Parse(child.StandardOutput.ReadLine());
            return child;
        }

        private void Refresh()
        {
            // Runs the timer's work synchronously, so a test need not wait the 5000 ms interval.
            form.RefreshTimer_Tick(form, EventArgs.Empty);
        }

        [Fact]
        public void StartOpensBothListsWithTheirColumnsAndGroups()
        {
            Show();
            Assert.Equal(new[] { "PID", "Name", "Path" }, form.AppList.Columns.Cast<ColumnHeader>().Select(column => column.Text));
            Assert.Equal(new[] { form.WatchedGroup, form.IgnoredGroup }, form.AppList.Groups.Cast<ListViewGroup>());
            Assert.Equal(new[] { "Port", "Protocol", "PID", "Remaining (s)", "Path" }, form.PortMappingsList.Columns.Cast<ColumnHeader>().Select(column => column.Text));
            Assert.Equal(new[] { form.TCPGroup, form.UDPGroup }, form.PortMappingsList.Groups.Cast<ListViewGroup>());
            // Holds because the constructor of the test class deleted any saved config, so Form1
            // took a default Config.
            Assert.Equal(new Config().ClientSize, form.ClientSize);
            Assert.Equal(new[] { "Auto Track", "Do Not Auto Route" }, new[] { form.AutoTrackBox.Text, form.DoNotAutoRouteBox.Text });
        }

        [Fact]
        public void ClosingSavesTheSettingsAndTheNextStartLoadsThem()
        {
            Show();
            form.ClientSize = new(800, 300);
            form.config.TCPBlacklist.Add(50001);
            form.config.UDPBlacklist.Add(50002);
            form.config.ProcessPathsToPersist.Add("/kept/app");
            form.AutoTrackBox.Checked = true;
            // Closing raises FormClosing, which writes the config into the temp folder for the
            // next window to read.
            form.Close();

            using Form1 next = new();
            Assert.Equal(new Size(800, 300), next.ClientSize);
            Assert.Equal(new[] { 50001 }, next.config.TCPBlacklist);
            Assert.Equal(new[] { 50002 }, next.config.UDPBlacklist);
            Assert.Equal(new[] { "/kept/app" }, next.config.ProcessPathsToPersist);
            Assert.True(next.AutoTrackBox.Checked);
            // Never set, so it keeps the Config default and comes back unchecked.
            Assert.False(next.DoNotAutoRouteBox.Checked);
        }

        [Fact]
        public void TheRouterFoundBecomesTheDeviceAndThePortsThatWaitedAreMapped()
        {
            Show();
            RegisteredProcess own = Own(50001, 50002);
            own.Watched = true;
            // With no router yet, a watched port's row waits in gray.
            Assert.Equal(Color.Gray, own.TCPListViews[50001].BackColor);

            form.DeviceFound(null, new DeviceEventArgs(router));
            // DeviceFound queues its work with BeginInvoke; pumping the message loop runs it. The
            // queued call needs the window handle that Show created.
            Application.DoEvents();
            Assert.Same(router, Form1.device);
            Assert.Equal(new[] { "Tcp 50001", "Udp 50002" }, router.Created);
        }

        [Fact]
        public void WatchingMapsThePortsAndUnwatchingDeletesThem()
        {
            Form1.device = router;
            // Set directly, without Show, so no discovery runs and no other router can replace
            // this one.
            RegisteredProcess own = Own(50001, 50002);

            own.Watched = true;
            Assert.Equal(new[] { "Tcp 50001", "Udp 50002" }, router.Created);
            ListViewItem tcpRow = own.TCPListViews[50001];
            ListViewItem udpRow = own.UDPListViews[50002];
            Assert.Same(form.TCPGroup, tcpRow.Group);
            Assert.Same(form.UDPGroup, udpRow.Group);
            Assert.Equal(new[] { tcpRow, udpRow }, form.PortMappingsList.Items.Cast<ListViewItem>());
            Assert.All(new[] { tcpRow, udpRow }, row => Assert.Equal(Color.Green, row.BackColor));

            // Unwatching deletes both mappings and takes the rows out of the port list; watching
            // again puts two rows back.
            own.Watched = false;
            Assert.Equal(new[] { "Tcp 50001", "Udp 50002" }, router.Deleted);
            Assert.Empty(form.PortMappingsList.Items);

            own.Watched = true;
            Assert.Equal(2, form.PortMappingsList.Items.Count);
        }

        [Fact]
        public void AClosedPortsRowGoesOnceNoMappingForItRemains()
        {
            RegisteredProcess own = Own(50001, 50002);
            own.Watched = true;
            // No router is set, so no mapping exists for these ports and their rows go at once.
            own.DelTCP(50001);
            own.DelUDP(50002);
            Assert.Empty(form.PortMappingsList.Items);

            Form1.device = router;
            own.AddTCP(50003);
            // The deletion of 50003 is refused, so its mapping stays in tcpMappings and its row
            // stays listed.
            router.Refuse = true;
            own.DelTCP(50003);
            Assert.True(Form1.tcpMappings.ContainsKey(50003));
            Assert.Contains(own.TCPListViews[50003], form.PortMappingsList.Items.Cast<ListViewItem>());
        }

        [Fact]
        public void ARefusedMappingIsRedAndRetriedAndAFailedDeletionIsDarkOrange()
        {
            Show();
            Form1.device = router;
            // Refused before watching, so the first mapping attempt fails, leaving the row red and
            // no mapping recorded.
            router.Refuse = true;
            TcpListener listener = Listen(out int port);
            Refresh();
            RegisteredProcess own = form.processes[Process.GetCurrentProcess().Id];

            own.Watched = true;
            Assert.Equal(Color.Red, own.TCPListViews[port].BackColor);
            Assert.False(Form1.tcpMappings.ContainsKey(port));

            router.Refuse = false;
            // Marking the process dirty retries the mapping, which now succeeds and turns the row
            // green.
            own.Dirty = true;
            Assert.Equal(Color.Green, own.TCPListViews[port].BackColor);

            router.Refuse = true;
            own.TCPListViews[port].Selected = true;
            // Blacklists the selected port, but the deletion is refused, so the row turns dark
            // orange and the mapping stays.
            form.PortMappingsList_DoubleClick(form, EventArgs.Empty);
            listener.Stop();
            Assert.Equal(Color.DarkOrange, own.TCPListViews[port].BackColor);
            Assert.True(Form1.tcpMappings.ContainsKey(port));
        }

        [Fact]
        public void AProcessThatOpensPortsIsListedHoldingThem()
        {
            TcpListener tcp = Listen(out int tcpPort);
            using UdpClient udp = new(new IPEndPoint(IPAddress.Loopback, 0));
            Refresh();
            // The ports only need to be listening while netstat runs inside Refresh.
            tcp.Stop();
            RegisteredProcess own = form.processes[Process.GetCurrentProcess().Id];
            Assert.Contains(own.appListItem, form.AppList.Items.Cast<ListViewItem>());
            // Auto Track is off and no path is kept, so the process is listed but unwatched.
            Assert.Same(form.IgnoredGroup, own.appListItem.Group);
            Assert.Contains(tcpPort, own.GetTCP());
            Assert.Contains(((IPEndPoint)udp.Client.LocalEndPoint).Port, own.GetUDP());
        }

        [Fact]
        public void AWatchedApplicationsNewPortIsMappedItsClosedPortDeletedAndAnExitedApplicationLeaves()
        {
            Show();
            Form1.device = router;
            TcpListener first = Listen(out int firstPort);
            // The child holds a port only so this refresh lists it as a process of its own, to be
            // dropped later.
            Process other = StartListener(out _);
            Refresh();
            RegisteredProcess own = form.processes[Process.GetCurrentProcess().Id];
            own.appListItem.Selected = true;
            // Double-clicking the selected row toggles Watched and keeps the path in the config.
            form.AppList_DoubleClick(form, EventArgs.Empty);
            Assert.True(own.Watched);
            Assert.Contains(own.path, form.config.ProcessPathsToPersist);

            TcpListener second = Listen(out int secondPort);
            first.Stop();
            other.Kill();
            other.WaitForExit();
            // netstat no longer lists firstPort, so its mapping is deleted, while secondPort is
            // new and mapped. The killed child has exited, so it is taken out of form.processes.
            Refresh();
            second.Stop();
            Assert.Contains($"Tcp {secondPort}", router.Created);
            Assert.Contains($"Tcp {firstPort}", router.Deleted);
            Assert.Contains(secondPort, own.TCPListViews.Keys);
            Assert.DoesNotContain(firstPort, own.TCPListViews.Keys);
            Assert.False(form.processes.ContainsKey(other.Id));
        }

        [Fact]
        public void APortOfAChildProcessIsMappedAsItsWatchedParents()
        {
            Form1.device = router;
            // The test's process needs a listening port to be registered by the first refresh,
            // before it can be watched.
            TcpListener listener = Listen(out _);
            Refresh();
            RegisteredProcess own = form.processes[Process.GetCurrentProcess().Id];
            own.Watched = true;

            // Started after watching, so the next refresh finds it among the watched process's
            // children and credits its port to the parent.
            Process child = StartListener(out int childPort);
            Refresh();
            child.Kill();
            listener.Stop();
            Assert.Contains($"Tcp {childPort}", router.Created);
            // The PID column shows the parent's PID, not the child's, and the child is never
            // registered on its own.
            Assert.Equal(own.process.Id.ToString(), own.TCPListViews[childPort].SubItems[2].Text);
            Assert.False(form.processes.ContainsKey(child.Id));
        }

        [Fact]
        public void DoubleClickingAPortRowBlacklistsItAndAgainAllowsIt()
        {
            Show();
            Form1.device = router;
            TcpListener listener = Listen(out int port);
            Refresh();
            RegisteredProcess own = form.processes[Process.GetCurrentProcess().Id];
            own.Watched = true;
            ListViewItem row = own.TCPListViews[port];
            row.Selected = true;

            // The first double-click blacklists the port, deleting the mapping and turning the row
            // yellow.
            form.PortMappingsList_DoubleClick(form, EventArgs.Empty);
            Assert.Contains($"Tcp {port}", router.Deleted);
            Assert.Contains(port, form.config.TCPBlacklist);
            Assert.Equal(Color.Yellow, row.BackColor);

            // The second double-click takes the port off the blacklist, so it is mapped again,
            // giving two creations in all.
            form.PortMappingsList_DoubleClick(form, EventArgs.Empty);
            listener.Stop();
            Assert.Equal(2, router.Created.Count(request => request == $"Tcp {port}"));
            Assert.Equal(Color.Green, row.BackColor);
        }

        [Fact]
        public void ClickingAColumnHeaderSortsByItAscendingThenDescending()
        {
            Show();
            form.PortMappingsList.Items.AddRange(new ListViewItem[] { new(new[] { "10", "b" }), new(new[] { "9", "c" }), new(new[] { "100", "a" }) });
            string[] Cells(int column)
            {
                return form.PortMappingsList.Items.Cast<ListViewItem>().Select(item => item.SubItems[column].Text).ToArray();
            }

            form.List_ColumnClick(form.PortMappingsList, new(0));
            // The expected order 9, 10, 100 is numeric; a plain string comparison would put 9
            // last.
            Assert.Equal(new[] { "9", "10", "100" }, Cells(0));
            form.List_ColumnClick(form.PortMappingsList, new(0));
            Assert.Equal(new[] { "100", "10", "9" }, Cells(0));
            // A new column starts ascending again, whatever the previous column's direction was.
            form.List_ColumnClick(form.PortMappingsList, new(1));
            Assert.Equal(new[] { "a", "b", "c" }, Cells(1));
            form.List_ColumnClick(form.PortMappingsList, new(1));
            Assert.Equal(new[] { "c", "b", "a" }, Cells(1));
        }

        [Fact]
        public void AutoTrackWatchesANewApplication()
        {
            // The CheckedChanged handler copies this into config.AutoTrack, which Register reads
            // when the process is first listed.
            form.AutoTrackBox.Checked = true;
            TcpListener listener = Listen(out _);
            Refresh();
            listener.Stop();
            Assert.True(form.processes[Process.GetCurrentProcess().Id].Watched);
        }

        [Fact]
        public void AKeptPathIsWatchedWhenFirstListedAndDoNotAutoRouteBlacklistsItsNewPortsUntilAllowed()
        {
            Form1.device = router;
            // Matches the path Register takes from MainModule.FileName, so the process is watched
            // as soon as it is listed.
            form.config.ProcessPathsToPersist.Add(Process.GetCurrentProcess().MainModule.FileName);
            form.DoNotAutoRouteBox.Checked = true;
            TcpListener first = Listen(out int firstPort);
            // The port already listens, so the refresh run by Load lists the process, watches it
            // and finds the port.
            Show();
            RegisteredProcess own = form.processes[Process.GetCurrentProcess().Id];
            Assert.True(own.Watched);
            // With Do Not Auto Route on, a new port starts blacklisted: yellow and never sent to
            // the router.
            Assert.Equal(Color.Yellow, own.TCPListViews[firstPort].BackColor);
            Assert.DoesNotContain($"Tcp {firstPort}", router.Created);

            own.TCPListViews[firstPort].Selected = true;
            form.PortMappingsList_DoubleClick(form, EventArgs.Empty);
            TcpListener second = Listen(out int secondPort);
            Refresh();
            first.Stop();
            second.Stop();
            Assert.Equal(Color.Green, own.TCPListViews[firstPort].BackColor);
            // Only the port allowed by the double-click is mapped; the one that appeared
            // afterwards is blacklisted in turn.
            Assert.Equal(Color.Yellow, own.TCPListViews[secondPort].BackColor);
        }

        [Fact]
        public void TheRemainingColumnCountsDownAndAMappingIsRenewedBeforeItsLeaseEnds()
        {
            Form1.device = router;
            // A 2-second lease is shorter than the 5000 ms refresh interval, so every refresh
            // finds it expiring before the next one and renews it.
            form.defaultTTL = 2;
            TcpListener listener = Listen(out int port);
            Refresh();
            RegisteredProcess own = form.processes[Process.GetCurrentProcess().Id];
            own.Watched = true;

            // UpdateLeases sees the mapping expire within 5 s, removes it and maps the port again;
            // the new lease leaves between 0 and 2 seconds to show.
            Refresh();
            Assert.Equal(2, router.Created.Count(request => request == $"Tcp {port}"));
            Assert.InRange(double.Parse(own.TCPListViews[port].SubItems[3].Text), 0, 2);

            router.Refuse = true;
            // The renewal is refused after the old mapping was removed, so no mapping remains for
            // the port and the column reads N/A.
            Refresh();
            listener.Stop();
            Assert.Equal("N/A", own.TCPListViews[port].SubItems[3].Text);
        }
    }
}
