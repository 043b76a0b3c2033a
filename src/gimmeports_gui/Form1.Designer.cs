namespace gimmeports_gui
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components is not null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            WatchedGroup = new ListViewGroup("WatchedGroup", "Watched");
            IgnoredGroup = new ListViewGroup("IgnoredGroup", "Ignored");
            TCPGroup = new ListViewGroup("TCPGroup", "TCP");
            UDPGroup = new ListViewGroup("UDPGroup", "UDP");
            AppList = new ListView();
            PIDHeader = new ColumnHeader();
            NameHeader = new ColumnHeader();
            PathHeader = new ColumnHeader();
            PortMappingsList = new ListView();
            PortHeader = new ColumnHeader();
            ProtocolHeader = new ColumnHeader();
            MappingPIDHeader = new ColumnHeader();
            RemainingHeader = new ColumnHeader();
            MappingPathHeader = new ColumnHeader();
            ProcessIcons = new ImageList(components);
            RefreshTimer = new System.Windows.Forms.Timer(components);
            OptionsPanel = new FlowLayoutPanel();
            AutoTrackBox = new CheckBox();
            DoNotAutoRouteBox = new CheckBox();
            OptionsPanel.SuspendLayout();
            SuspendLayout();
            // 
            // AppList
            // 
            AppList.Columns.AddRange(new ColumnHeader[] { PIDHeader, NameHeader, PathHeader });
            AppList.Dock = DockStyle.Left;
            AppList.ColumnClick += List_ColumnClick;
            AppList.DoubleClick += AppList_DoubleClick;
            AppList.FullRowSelect = true;
            AppList.Groups.AddRange(new ListViewGroup[] { WatchedGroup, IgnoredGroup });
            AppList.Name = "AppList";
            AppList.Size = new Size(400, 480);
            AppList.SmallImageList = ProcessIcons;
            AppList.View = View.Details;
            // 
            // PIDHeader
            // 
            PIDHeader.Text = "PID";
            // 
            // NameHeader
            // 
            NameHeader.Text = "Name";
            // 
            // PathHeader
            // 
            PathHeader.Text = "Path";
            // 
            // PortMappingsList
            // 
            PortMappingsList.Columns.AddRange(new ColumnHeader[] { PortHeader, ProtocolHeader, MappingPIDHeader, RemainingHeader, MappingPathHeader });
            PortMappingsList.ColumnClick += List_ColumnClick;
            PortMappingsList.DoubleClick += PortMappingsList_DoubleClick;
            PortMappingsList.Dock = DockStyle.Fill;
            PortMappingsList.FullRowSelect = true;
            PortMappingsList.Groups.AddRange(new ListViewGroup[] { TCPGroup, UDPGroup });
            PortMappingsList.Name = "PortMappingsList";
            PortMappingsList.SmallImageList = ProcessIcons;
            PortMappingsList.View = View.Details;
            // 
            // PortHeader
            // 
            PortHeader.Text = "Port";
            // 
            // ProtocolHeader
            // 
            ProtocolHeader.Text = "Protocol";
            // 
            // MappingPIDHeader
            // 
            MappingPIDHeader.Text = "PID";
            // 
            // RemainingHeader
            // 
            RemainingHeader.Text = "Remaining (s)";
            // 
            // MappingPathHeader
            // 
            MappingPathHeader.Text = "Path";
            // 
            // ProcessIcons
            // 
            ProcessIcons.ColorDepth = ColorDepth.Depth32Bit;
            ProcessIcons.ImageSize = new Size(16, 16);
            // 
            // RefreshTimer
            // 
            RefreshTimer.Interval = 5000;
            RefreshTimer.Tick += RefreshTimer_Tick;
            // 
            // OptionsPanel
            // 
            OptionsPanel.AutoSize = true;
            OptionsPanel.Controls.Add(AutoTrackBox);
            OptionsPanel.Controls.Add(DoNotAutoRouteBox);
            OptionsPanel.Dock = DockStyle.Top;
            OptionsPanel.Name = "OptionsPanel";
            // 
            // AutoTrackBox
            // 
            AutoTrackBox.AutoSize = true;
            AutoTrackBox.Name = "AutoTrackBox";
            AutoTrackBox.Text = "Auto Track";
            AutoTrackBox.CheckedChanged += AutoTrackBox_CheckedChanged;
            // 
            // DoNotAutoRouteBox
            // 
            DoNotAutoRouteBox.AutoSize = true;
            DoNotAutoRouteBox.Name = "DoNotAutoRouteBox";
            DoNotAutoRouteBox.Text = "Do Not Auto Route";
            DoNotAutoRouteBox.CheckedChanged += DoNotAutoRouteBox_CheckedChanged;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1024, 480);
            Controls.Add(PortMappingsList);
            Controls.Add(AppList);
            Controls.Add(OptionsPanel);
            Name = "Form1";
            Text = "GimmePorts";
            FormClosing += Form1_FormClosing;
            Load += Form1_Load;
            OptionsPanel.ResumeLayout(false);
            OptionsPanel.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        public ListView AppList;
        public ListViewGroup WatchedGroup;
        public ListViewGroup IgnoredGroup;
        private ColumnHeader PIDHeader;
        private ColumnHeader NameHeader;
        private ColumnHeader PathHeader;
        public ListView PortMappingsList;
        public ListViewGroup TCPGroup;
        public ListViewGroup UDPGroup;
        private ColumnHeader PortHeader;
        private ColumnHeader ProtocolHeader;
        private ColumnHeader MappingPIDHeader;
        private ColumnHeader RemainingHeader;
        private ColumnHeader MappingPathHeader;
        public ImageList ProcessIcons;
        private System.Windows.Forms.Timer RefreshTimer;
        private FlowLayoutPanel OptionsPanel;
        public CheckBox AutoTrackBox;
        public CheckBox DoNotAutoRouteBox;
    }
}
