/*
 * Runs a WPF window for browsing a device-event database. It has a log list of records within a
 * time range, a tree of device categories under the host node, and a grid showing the Field and
 * Description rows of whatever is selected. Opening a database file or picking a log entry sets a
 * compact yyyyMMddHHmmss time. updateInfoContent then rebuilds the system rows and each category's
 * children from DataManager queries at that time, keeping the devices whose records leave them
 * connected. Each tree child carries its rows in Tag and points the grid at them when selected,
 * and the report writer later walks those same Tags. mIsUpdating stops selection events raised
 * during a rebuild from starting another rebuild, and hostName.Tag records whether the system view
 * is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Xceed.Wpf.Toolkit;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

using System.Data.SQLite;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

namespace DataViewer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region public member variables

        /// <summary>
        /// Field labels for device rows. updateInfoContent and the report find rows by comparing
        /// Field to these exact strings, so each label must equal the field text that DataManager
        /// puts on the rows it returns.
        /// </summary>
        public const string DOCK_ID = "Dock ID";
        public const string CONNECTION = "Connection Status";
        public const string NAME = "Name";
        public const string DEVICE_TYPE = "Device Type";
        public const string DESCRIPTION = "Description";
        public const string PORT = "Port";
        public const string VID = "Vendor ID";
        public const string PID = "Product ID";
        public const string HUB_DISTINCT_ID = "Hub Path";
        public const string PORT_NUMBER = "Port Number";
        public const string DISTINCT_ID = "Distinct ID";
        public const string MANUFACTURER = "Manufacturer";
        public const string EDID = "EDID";
        public const string TIMESTAMP = "Timestamp";

        /// <summary>
        /// Field labels for system rows. The COMPUTER_NAME row is also read back after each system
        /// query to rename the host tree node.
        /// </summary>
        public const string COMPUTER_NAME = "Computer Name";
        public const string OS_TYPE = "OS Type";
        public const string OS_VERSION = "OS Version";
        public const string PROCESSOR_INFO = "Processor";
        public const string COMPUTER_MODEL_NAME = "Model Name";
        public const string BIOS_VERSION = "BIOS Version";
        public const string BIOS_NVM_VERSION = "BIOS NVM Version";
        public const string GPU_DRIVER_PROVIDER = "GPU Driver Provider";
        public const string GPU_DES = "GPU Description";
        public const string GPU_DRIVER_VER = "GPU Driver Version";
        public const string GPU_DRIVER_PROVIDER_2 = "2nd GPU Driver Provider";
        public const string GPU_DES_2 = "2nd GPU Description";
        public const string GPU_DRIVER_VER_2 = "2nd GPU Driver Version";
        public const string DISPLAY_LINK_VER = "Display Link Version";

        public const string MANUFACTURER_ID = "Manufacturer ID";
        public const string PRODUCT_ID = "Product ID";
        public const string SERIAL_NUMBER = "Serial Number";
        public const string WEEK_OF_MANUFACTURE = "Week of Manufacture";
        public const string YEAR_OF_MANUFACTURE = "Year of Manufacture";
        public const string EDID_VER = "EDID Version";
        public const string VIDEO_INPUT_DEF = "Video Input Definition";
        public const string DISPLAY_SIZE_AND_ASPECT_RATIO = "Display Size and Aspect Ratio";
        public const string DISPLAY_GAMMA = "Display Gamma";
        public const string SUPPORTED_VIDEO_MODES = "Supported Video Modes";

        public const string MONITOR_NAME = "Monitor Name";

        /// <summary>
        /// Holds ten placeholder rows with empty descriptions. In this window it serves as the
        /// value that sends every device header in mInfoMap down the device branch of
        /// updateInfoContent, because that branch tests only the value's type.
        /// </summary>
        public ObservableCollection<DeviceInfo> mDeviceInfos { get; set; }
        /// <summary>
        /// Default source of InfoContentGrid for the system view. updateInfoContent clears and
        /// refills this same instance rather than replacing it, so a grid already bound to it picks
        /// up the change through collection notifications.
        /// </summary>
        public ObservableCollection<SystemInfo> mSystemInfos { get; set; }
        /// <summary>
        /// Key used in mInfoMap for the system view. The host tree node does not show this text,
        /// because its header becomes the computer name, so DeviceTree_SelectedItemChanged
        /// translates a host-node selection into this key.
        /// </summary>
        public string SYSTEM_HEADER = "OS System Name";
        /// <summary>
        /// These headers double as mInfoMap keys and as switch labels in both updateInfoContent and
        /// writeTreeViewItems. A category node whose Header text differs from its constant is never
        /// rebuilt on selection and never written to the report.
        /// </summary>
        public const string AUDIO_HEADER = "Audio inputs and outputs";
        public const string CAMERAS_HEADER = "Cameras";
        public const string MONITORS_HEADER = "Monitors";
        public const string KEYBOARD_HEADER = "Keyboards";
        public const string MICE_HEADER = "Mice and other pointing devices";
        public const string NETWORK_ADAPTER_HEADER = "Network adapters";
        public const string IMAGE_HEADER = "Imaging devices";
        public const string BIOMETRIC_HEADER = "Biometric";
        public const string HID_HEADER = "Human Interface Devices";
        public const string PROB_DEVICE_HEADER = "Problem devices";
        /// <summary>
        /// Routes a header text to a branch of updateInfoContent. A SystemInfo collection selects
        /// the system branch and a DeviceInfo collection selects the device switch. A header
        /// missing from the map makes updateInfoContent do nothing.
        /// </summary>
        public Dictionary<string, object> mInfoMap { get; set; }

        #endregion public member variables

        #region private member variables

        /// <summary>
        /// Compact time of the last picked log entry. While it is empty, a category rebuilt from a
        /// tree selection is queried at the current local time.
        /// </summary>
        private string mSelectedPNPTime = "";
        /// <summary>
        /// Upper and lower bounds of the log range, both in yyyyMMddHHmmss form. The pickers and
        /// onOpenFileClick write them, and onIconClick reads them to reload the log.
        /// </summary>
        private string mTargetEndTime = "";
        private string mTargetStartTime = "";
        private string mCurrentDataTime = "";
        private bool mHasReadData = false;
        /// <summary>
        /// Set for the duration of updateInfoContent. Clearing and refilling tree items can raise
        /// tree selection events, and this flag makes those events and refreshAllData return
        /// without starting a nested rebuild.
        /// </summary>
        private bool mIsUpdating = false;
        /// <summary>
        /// True while the live polling thread runs. onBtnLiveClick uses it to decide whether the
        /// click starts or stops live mode.
        /// </summary>
        private bool mIsLive = false;
        /// <summary>
        /// A fresh source is created on each live start and cancelled on stop and on window close.
        /// The polling thread watches the token of whichever source was current when it was
        /// started.
        /// </summary>
        private CancellationTokenSource mCancellationTokenSource = new CancellationTokenSource();
        private DataManager mDataManager;
        /// <summary>
        /// Kept so MainWindow_Closed can flush and close the logcat.txt writer that the constructor
        /// registers with Trace.
        /// </summary>
        private TextWriterTraceListener mLogListener;

        #endregion

        #region constants, enumerators, sub-classes

        /// <summary>
        /// Only CONNECTED and DISCONNECTED are tested in this file. They are compared by their
        /// ToString names against the Connection Status row text, so the stored text must match
        /// those names exactly, case included. The other statuses neither add a device to the tree
        /// nor remove one.
        /// </summary>
        enum ConnectionStatus
        {
            DISCONNECTED,
            CONNECTED,
            CONNECTED_DISABLED,
            CONNECTED_NO_CABLE,
            CONNECTED_CABLE_NO_INTERNET,
            CONNECTED_CABLE_W_INTERNET
        }
        
        /// <summary>
        /// Maps each DeviceTypes string, the type text stored with records, to the header of its
        /// tree category. For example, "NET" maps to "Network adapters".
        /// </summary>
        public static readonly Dictionary<string, string> DeviceMapper = new Dictionary<string, string>
        {
            { DeviceTypes.AUDIO, AUDIO_HEADER },
            { DeviceTypes.CAMERA, CAMERAS_HEADER },
            { DeviceTypes.MONITOR, MONITORS_HEADER },
            { DeviceTypes.KEYBOARD, KEYBOARD_HEADER },
            { DeviceTypes.MICE, MICE_HEADER },
            { DeviceTypes.NETWORK_ADAPTER, NETWORK_ADAPTER_HEADER },
            { DeviceTypes.IMAGE_DEVICE, IMAGE_HEADER },
            { DeviceTypes.BIOMETRIC, BIOMETRIC_HEADER },
            { DeviceTypes.HID, HID_HEADER },
            { DeviceTypes.PROBLEM_DEVICE, PROB_DEVICE_HEADER },
        };

        /// <summary>
        /// IsDeviceType reflects over these public constants. Adding a constant here makes its
        /// value accepted as a device type in LogDiary_SelectionChanged with no other change.
        /// </summary>
        public static class DeviceTypes
        {
            public const string AUDIO = "AudioEndpoint";
            public const string CAMERA = "Camera";
            public const string MONITOR = "Monitor";
            public const string KEYBOARD = "Keyboard";
            public const string MICE = "Mouse";
            public const string NETWORK_ADAPTER = "NET";
            public const string IMAGE_DEVICE = "Image";
            public const string BIOMETRIC = "Biometric";
            public const string HID = "HIDClass";
            public const string PROBLEM_DEVICE = "Unknown";
        }

        #endregion

        #region the member functions
        /// <summary>
        /// Builds the placeholder collections and the header map, binds the grid to the system
        /// rows, starts trace logging to a file, and marks the system view as active.
        /// InitializeComponent runs first so the named controls exist before the grid's source is
        /// set.
        /// </summary>
        public MainWindow()
        {          
            InitializeComponent();

            // Placeholder rows only. updateInfoContent never writes into this collection; device
            // rows reach the grid through lists attached to tree items.
            mDeviceInfos = new ObservableCollection<DeviceInfo>
            {
                new DeviceInfo { Field = DOCK_ID, Description = "" },
                new DeviceInfo { Field = CONNECTION, Description = "" },
                new DeviceInfo { Field = DESCRIPTION, Description = "" },
                new DeviceInfo { Field = PORT, Description = "" },
                new DeviceInfo { Field = VID, Description = "" },
                new DeviceInfo { Field = PID, Description = "" },
                new DeviceInfo { Field = DISTINCT_ID, Description = "" },
                new DeviceInfo { Field = MANUFACTURER, Description = "" },
                new DeviceInfo { Field = EDID, Description = "" },
                new DeviceInfo { Field = TIMESTAMP, Description = "" },

            };

            // Placeholder system rows, replaced in place by the first successful system query.
            mSystemInfos = new ObservableCollection<SystemInfo>
            {
                new SystemInfo { Field = COMPUTER_NAME, Description = "" },
                new SystemInfo { Field = CONNECTION, Description = "" },
                new SystemInfo { Field = OS_TYPE, Description = "" },
                new SystemInfo { Field = BIOS_VERSION, Description = "" },
                new SystemInfo { Field = BIOS_NVM_VERSION, Description = "" },
                new SystemInfo { Field = GPU_DRIVER_PROVIDER, Description = "" },
                new SystemInfo { Field = GPU_DES, Description = "" },
                new SystemInfo { Field = GPU_DRIVER_VER, Description = "" },
                new SystemInfo { Field = GPU_DRIVER_PROVIDER_2, Description = "" },
                new SystemInfo { Field = GPU_DES_2, Description = "" },
                new SystemInfo { Field = GPU_DRIVER_VER_2, Description = "" },
                new SystemInfo { Field = DISPLAY_LINK_VER, Description = "" },
                new SystemInfo { Field = TIMESTAMP, Description = "" }
            };

            // Each device header maps to the same mDeviceInfos instance, because only the value's
            // type is inspected when choosing a branch.
            mInfoMap = new Dictionary<string, object>
            {
                { SYSTEM_HEADER, mSystemInfos },
                { AUDIO_HEADER, mDeviceInfos },
                { CAMERAS_HEADER, mDeviceInfos },
                { MONITORS_HEADER, mDeviceInfos },
                { KEYBOARD_HEADER, mDeviceInfos },
                { MICE_HEADER, mDeviceInfos },
                { NETWORK_ADAPTER_HEADER, mDeviceInfos },
                { IMAGE_HEADER, mDeviceInfos },
                { BIOMETRIC_HEADER, mDeviceInfos },
                { HID_HEADER, mDeviceInfos },
                { PROB_DEVICE_HEADER, mDeviceInfos },
            };

            // Every query in this window goes through this DataManager.Instance object, including
            // the queries made from the live polling thread via the Dispatcher.
            mDataManager = DataManager.Instance;
            InfoContentGrid.ItemsSource = mSystemInfos;

            // add trace feature to file out
            Stream s = File.Create(@"logcat.txt");
            // File.Create truncates any existing logcat.txt in the working directory on each
            // start. The listener writes through this stream until MainWindow_Closed closes it.
            mLogListener = new TextWriterTraceListener(s);
            Trace.Listeners.Add(mLogListener);

            // Must run before any refresh, since several handlers unbox hostName.Tag as a bool and
            // a null Tag would throw.
            initDataSet();
        }

        private void initDataSet()
        {
            // True means the system view is active. Refreshes then put mSystemInfos back into the
            // grid. Live mode sets it false so polling leaves the grid on whatever the user
            // selected.
            hostName.Tag = true;
        }

        /// <summary>
        /// Rebuilds a category's children when its node is selected, using the time of the last
        /// picked log entry. Selecting a device leaf finds no key in mInfoMap, so only that leaf's
        /// own Selected handler changes the grid.
        /// </summary>
        private void DeviceTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selections raised while updateInfoContent is clearing or adding items are ignored
            // here, so they do not trigger a nested rebuild.
            if (e.NewValue is TreeViewItem selectedItem && !mIsUpdating)
            {
                string dataKey = selectedItem.Header.ToString();
                // The cast makes this a reference comparison. It holds for the host node because
                // string.ToString returns the same instance, and the host header is the computer
                // name string set by the system branch of updateInfoContent.
                if(dataKey != null && (object)dataKey == hostName.Header)
                {
                    // Selecting the host node turns the system view back on, including after live
                    // mode has turned it off.
                    hostName.Tag = true;
                    dataKey = SYSTEM_HEADER;
                }

                // Without an open database, selection changes only the tree highlight and the grid
                // keeps its current source.
                if(mDataManager.IsDatabaseOpen())
                {
                    updateInfoContent(dataKey, mSelectedPNPTime);
                    // Refresh makes the grid re-read its current source. Plain List<DeviceInfo>
                    // sources raise no change notifications, so the grid would not update without
                    // this call.
                    InfoContentGrid.Items.Refresh();
                }
            }          
        }

        /// <summary>
        /// For a device header, queries that category's records at latestTimestampBase, clears the
        /// category's children when any records come back, and adds one child per connected device
        /// with its rows in Tag. For the system header, resolves the latest system time at or from
        /// the base, refills mSystemInfos, and renames the host node. An empty base means the
        /// current local time for devices and is passed unchanged to the system timestamp lookup.
        /// </summary>
        private void updateInfoContent(string dataKey, string latestTimestampBase = "")
        {
            // Reset on every exit path, including the early return below. A missed reset would
            // make DeviceTree_SelectedItemChanged and refreshAllData ignore all later calls.
            mIsUpdating = true;
            if (mInfoMap.ContainsKey(dataKey))
            {
                if (mInfoMap[dataKey] is ObservableCollection<DeviceInfo>)
                {
                    // A grid with no source means nothing is displayed, so the rebuild is skipped
                    // altogether.
                    if (InfoContentGrid.ItemsSource == null)
                    {
                        mIsUpdating = false;
                        return;
                    }

                    if(string.IsNullOrEmpty(latestTimestampBase))
                    {
                        // Matches the compact form the database queries take. For example,
                        // 14:05:09 gives a value ending in 140509.
                        latestTimestampBase = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }

                    // maintain current device tree
                    Dictionary<string, List<DeviceInfo>> connectedDevice = new Dictionary<string, List<DeviceInfo>>();
                    List<List<DeviceInfo>> updateDevices;

                    // Every case except the problem-device case follows the same pattern: query by
                    // type string, dedupe records into connectedDevice, then add one TreeViewItem
                    // per surviving entry. The category node is made visible only when at least
                    // one device survives.
                    switch (dataKey)
                    {
                        // Audio queries use the type string "AudioEndpoint".
                        case AUDIO_HEADER:
                            updateDevices = mDataManager.GetDeviceInfoListByTime(DeviceTypes.AUDIO, latestTimestampBase);
                            // Children are cleared only when the query returns records. An empty
                            // result leaves the previous children in place, and
                            // clearDeviceTreeVisibility is what hides them.
                            if (updateDevices.Count > 0)
                            {
                                itemMenuAudio.Items.Clear();
                            }

                            foreach (var device in updateDevices)
                            {
                                var connection = device.FirstOrDefault(d => d.Field == CONNECTION);
                                // The key is the distinct ID text followed by the name, so two
                                // entries sharing an ID but differing in name stay separate. A
                                // null part adds nothing to the concatenation.
                                string PNPDeviceID = device.FirstOrDefault(d => d.Field == DISTINCT_ID)?.Description;
                                string name = device.FirstOrDefault(d => d.Field == NAME)?.Description;

                                string fullID = PNPDeviceID + name;

                                // Records are applied in the order the query returns them, and
                                // every record must carry a Connection Status row. Example: A
                                // CONNECTED, A DISCONNECTED, A CONNECTED leaves A present with the
                                // third record's rows, while A CONNECTED, A DISCONNECTED leaves A
                                // absent. A second CONNECTED record for a key that is already
                                // present keeps the first record's rows.
                                if (PNPDeviceID != null && connection.Description.Equals(ConnectionStatus.CONNECTED.ToString()))
                                {
                                    if (!connectedDevice.ContainsKey(fullID))
                                    {
                                        // Copies the row references into a new list, so the node's
                                        // Tag and its Selected handler hold a list separate from
                                        // the query result.
                                        connectedDevice[fullID] = new List<DeviceInfo>(device);
                                    }
                                }
                                else if (connectedDevice.ContainsKey(fullID) && connection.Description.Equals(ConnectionStatus.DISCONNECTED.ToString()))
                                {
                                    // Removing the key lets a later CONNECTED record for the same
                                    // device add it again with the newer rows.
                                    connectedDevice.Remove(fullID);
                                }
                            }

                            // Dictionary enumeration order decides the order of children under the
                            // category.
                            foreach (var device in connectedDevice)
                            {
                                var listInfo = device.Value;
                                var deviceName = listInfo.FirstOrDefault(d => d.Field == NAME);
                                if (itemMenuAudio.Visibility != Visibility.Visible)
                                {
                                    itemMenuAudio.Visibility = Visibility.Visible;
                                }

                                TreeViewItem tvi;
                                if (deviceName != null)
                                {
                                    // The Name row's text becomes the node header. When no Name
                                    // row exists, the first row's description is used instead.
                                    tvi = new TreeViewItem { Header = deviceName.Description, Tag = listInfo };
                                }
                                else
                                {
                                    tvi = new TreeViewItem { Header = listInfo.First().Description, Tag = listInfo };
                                }

                                // listInfo is declared inside the loop, so each handler captures
                                // its own device's rows. This handler is the only path by which a
                                // device leaf fills the grid.
                                tvi.Selected += (sender, e) =>
                                {
                                    InfoContentGrid.ItemsSource = listInfo;
                                };

                                itemMenuAudio.Items.Add(tvi);
                            }
                            break;

                        // Camera queries use the type string "Camera". The handling follows the
                        // audio case.
                        case CAMERAS_HEADER:
                            updateDevices = mDataManager.GetDeviceInfoListByTime(DeviceTypes.CAMERA, latestTimestampBase);
                            if (updateDevices.Count > 0)
                            {
                                itemMenuCamera.Items.Clear();
                            }

                            foreach (var device in updateDevices)
                            {
                                var connection = device.FirstOrDefault(d => d.Field == CONNECTION);
                                string PNPDeviceID = device.FirstOrDefault(d => d.Field == DISTINCT_ID)?.Description;
                                string name = device.FirstOrDefault(d => d.Field == NAME)?.Description;

                                string fullID = PNPDeviceID + name;

                                if (PNPDeviceID != null && connection.Description.Equals(ConnectionStatus.CONNECTED.ToString()))
                                {
                                    if (!connectedDevice.ContainsKey(fullID))
                                    {
                                        connectedDevice[fullID] = new List<DeviceInfo>(device);
                                    }
                                }
                                else if(connectedDevice.ContainsKey(fullID) && connection.Description.Equals(ConnectionStatus.DISCONNECTED.ToString()))
                                {
                                    connectedDevice.Remove(fullID);
                                }
                            }

                            foreach (var device in connectedDevice)
                            {

                                var listInfo = device.Value;
                                if (itemMenuCamera.Visibility != Visibility.Visible)
                                {
                                    itemMenuCamera.Visibility = Visibility.Visible;
                                }

                                var deviceName = listInfo.FirstOrDefault(d => d.Field == NAME);
                                TreeViewItem tvi;
                                if (deviceName != null)
                                {
                                    tvi = new TreeViewItem { Header = deviceName.Description, Tag = listInfo };
                                }
                                else
                                {
                                    tvi = new TreeViewItem { Header = listInfo.First().Description, Tag = listInfo };
                                }

                                tvi.Selected += (sender, e) =>
                                {
                                    InfoContentGrid.ItemsSource = listInfo;
                                };

                                itemMenuCamera.Items.Add(tvi);
                            }
                            break;

                        // Monitor queries use the type string "Monitor". Unlike the other
                        // categories, this case also fetches the monitor's detailed specification
                        // while the tree is built, not when the node is selected.
                        case MONITORS_HEADER:
                            updateDevices = mDataManager.GetDeviceInfoListByTime(DeviceTypes.MONITOR, latestTimestampBase);
                            if (updateDevices.Count > 0)
                            {
                                itemMenuMonitor.Items.Clear();
                            }

                            foreach (var device in updateDevices)
                            {
                                var connection = device.FirstOrDefault(d => d.Field == CONNECTION);
                                string PNPDeviceID = device.FirstOrDefault(d => d.Field == DISTINCT_ID)?.Description;
                                string name = device.FirstOrDefault(d => d.Field == NAME)?.Description;

                                string fullID = PNPDeviceID + name;

                                // Same connected/disconnected trace as the audio case; the last
                                // decisive record for each key wins.
                                if (PNPDeviceID != null && connection.Description.Equals(ConnectionStatus.CONNECTED.ToString()))
                                {
                                    if (!connectedDevice.ContainsKey(fullID))
                                    {
                                        connectedDevice[fullID] = new List<DeviceInfo>(device);
                                    }
                                }
                                else if (connectedDevice.ContainsKey(fullID) && connection.Description.Equals(ConnectionStatus.DISCONNECTED.ToString()))
                                {
                                    connectedDevice.Remove(fullID);
                                }
                            }

                            foreach (var device in connectedDevice)
                            {
                                var listInfo = device.Value;
                                if (itemMenuMonitor.Visibility != Visibility.Visible)
                                {
                                    itemMenuMonitor.Visibility = Visibility.Visible;
                                }

                                var deviceName = listInfo.FirstOrDefault(d => d.Field == NAME);
                                TreeViewItem tvi;
                                if (deviceName != null)
                                {
                                    // Tag keeps the full controller rows, including the EDID row,
                                    // so the report writes them as stored rather than as the grid
                                    // shows them.
                                    tvi = new TreeViewItem { Header = deviceName.Description, Tag = listInfo};
                                }
                                else
                                {
                                    tvi = new TreeViewItem { Header = listInfo.First().Description, Tag = listInfo};
                                }

                                // find out detailed monitor spec
                                DateTime dateTime = DateTime.ParseExact(listInfo.FirstOrDefault(d => d.Field == TIMESTAMP).Description, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                                // The record's Timestamp row must exist and use the yyyy/MM/dd
                                // HH:mm:ss layout, or ParseExact throws. Reformatting produces the
                                // compact key that GetSpecifiedMonitorInfo takes.
                                string timeString = dateTime.ToString("yyyyMMddHHmmss");
                                // A missing EDID row throws here. A row with a null description is
                                // queried with an empty string instead.
                                var edid = listInfo.FirstOrDefault(d => d.Field == EDID).Description;
                                if(edid == null)
                                {
                                    edid = "";
                                }

                                // Runs once per connected monitor on every rebuild, so the
                                // specification shown later reflects the record time rather than
                                // the moment of selection.
                                List<DeviceInfo> monitor = mDataManager.GetSpecifiedMonitorInfo(timeString, edid);

                                tvi.Selected += (sender, e) =>
                                {
                                    // The raw EDID row is dropped from the display, and the
                                    // decoded specification rows from the query are appended after
                                    // the remaining controller rows.
                                    var controllerInfo = listInfo.Where(d => d.Field != EDID).ToList();

                                    // Concat is lazy, so the grid enumerates controllerInfo and
                                    // then monitor each time it reads its source.
                                    InfoContentGrid.ItemsSource = controllerInfo.Concat(monitor);
                                };

                                itemMenuMonitor.Items.Add(tvi);
                            }
                            break;

                        // Keyboard queries use the type string "Keyboard".
                        case KEYBOARD_HEADER:
                            updateDevices = mDataManager.GetDeviceInfoListByTime(DeviceTypes.KEYBOARD, latestTimestampBase);
                            if (updateDevices.Count > 0)
                            {
                                itemMenuKeyboard.Items.Clear();
                            }

                            foreach (var device in updateDevices)
                            {
                                var connection = device.FirstOrDefault(d => d.Field == CONNECTION);
                                string PNPDeviceID = device.FirstOrDefault(d => d.Field == DISTINCT_ID)?.Description;
                                string name = device.FirstOrDefault(d => d.Field == NAME)?.Description;

                                string fullID = PNPDeviceID + name;

                                if (PNPDeviceID != null && connection.Description.Equals(ConnectionStatus.CONNECTED.ToString()))
                                {
                                    if (!connectedDevice.ContainsKey(fullID))
                                    {
                                        connectedDevice[fullID] = new List<DeviceInfo>(device);
                                    }
                                }
                                else if (connectedDevice.ContainsKey(fullID) && connection.Description.Equals(ConnectionStatus.DISCONNECTED.ToString()))
                                {
                                    connectedDevice.Remove(fullID);
                                }
                            }

                            foreach (var device in connectedDevice)
                            {
                                var listInfo = device.Value;
                                if (itemMenuKeyboard.Visibility != Visibility.Visible)
                                {
                                    itemMenuKeyboard.Visibility = Visibility.Visible;
                                }

                                var deviceName = listInfo.FirstOrDefault(d => d.Field == NAME);
                                TreeViewItem tvi;
                                if (deviceName != null)
                                {
                                    tvi = new TreeViewItem { Header = deviceName.Description, Tag = listInfo};
                                }
                                else
                                {
                                    tvi = new TreeViewItem { Header = listInfo.First().Description, Tag = listInfo };
                                }

                                tvi.Selected += (sender, e) =>
                                {
                                    InfoContentGrid.ItemsSource = listInfo;
                                };

                                itemMenuKeyboard.Items.Add(tvi);
                            }
                            break;

                        // Mouse queries use the type string "Mouse".
                        case MICE_HEADER:
                            updateDevices = mDataManager.GetDeviceInfoListByTime(DeviceTypes.MICE, latestTimestampBase);
                            if (updateDevices.Count > 0)
                            {
                                itemMenuMice.Items.Clear();
                            }

                            foreach (var device in updateDevices)
                            {
                                var connection = device.FirstOrDefault(d => d.Field == CONNECTION);
                                string PNPDeviceID = device.FirstOrDefault(d => d.Field == DISTINCT_ID)?.Description;
                                string name = device.FirstOrDefault(d => d.Field == NAME)?.Description;

                                string fullID = PNPDeviceID + name;

                                if (PNPDeviceID != null && connection.Description.Equals(ConnectionStatus.CONNECTED.ToString()))
                                {
                                    if (!connectedDevice.ContainsKey(fullID))
                                    {
                                        connectedDevice[fullID] = new List<DeviceInfo>(device);
                                    }
                                }
                                else if (connectedDevice.ContainsKey(fullID) && connection.Description.Equals(ConnectionStatus.DISCONNECTED.ToString()))
                                {
                                    connectedDevice.Remove(fullID);
                                }
                            }

                            foreach (var device in connectedDevice)
                            {
                                var listInfo = device.Value;
                                if (itemMenuMice.Visibility != Visibility.Visible)
                                {
                                    itemMenuMice.Visibility = Visibility.Visible;
                                }

                                var deviceName = listInfo.FirstOrDefault(d => d.Field == NAME);
                                TreeViewItem tvi;
                                if (deviceName != null)
                                {
                                    tvi = new TreeViewItem { Header = deviceName.Description, Tag = listInfo };
                                }
                                else
                                {
                                    tvi = new TreeViewItem { Header = listInfo.First().Description, Tag = listInfo };
                                }

                                tvi.Selected += (sender, e) =>
                                {
                                    InfoContentGrid.ItemsSource = listInfo;
                                };

                                itemMenuMice.Items.Add(tvi);
                            }
                            break;

                        // Network adapter queries use the type string "NET".
                        case NETWORK_ADAPTER_HEADER:
                            updateDevices = mDataManager.GetDeviceInfoListByTime(DeviceTypes.NETWORK_ADAPTER, latestTimestampBase);
                            if (updateDevices.Count > 0)
                            {
                                itemMenuNet.Items.Clear();
                            }

                            foreach (var device in updateDevices)
                            {
                                var connection = device.FirstOrDefault(d => d.Field == CONNECTION);
                                string PNPDeviceID = device.FirstOrDefault(d => d.Field == DISTINCT_ID)?.Description;
                                string name = device.FirstOrDefault(d => d.Field == NAME)?.Description;

                                string fullID = PNPDeviceID + name;

                                if (PNPDeviceID != null && connection.Description.Equals(ConnectionStatus.CONNECTED.ToString()))
                                {
                                    if (!connectedDevice.ContainsKey(fullID))
                                    {
                                        connectedDevice[fullID] = new List<DeviceInfo>(device);
                                    }
                                }
                                else if (connectedDevice.ContainsKey(fullID) && connection.Description.Equals(ConnectionStatus.DISCONNECTED.ToString()))
                                {
                                    connectedDevice.Remove(fullID);
                                }
                            }

                            foreach (var device in connectedDevice)
                            {
                                var listInfo = device.Value;
                                if (itemMenuNet.Visibility != Visibility.Visible)
                                {
                                    itemMenuNet.Visibility = Visibility.Visible;
                                }

                                var deviceName = listInfo.FirstOrDefault(d => d.Field == NAME);
                                TreeViewItem tvi;

                                if (deviceName != null)
                                {
                                    tvi = new TreeViewItem { Header = deviceName.Description, Tag = listInfo };
                                }
                                else
                                {
                                    tvi = new TreeViewItem { Header = listInfo.First().Description, Tag = listInfo };
                                }

                                tvi.Selected += (sender, e) =>
                                {
                                    InfoContentGrid.ItemsSource = listInfo;
                                };

                                itemMenuNet.Items.Add(tvi);
                            }
                            break;

                        // Imaging device queries use the type string "Image".
                        case IMAGE_HEADER:
                            updateDevices = mDataManager.GetDeviceInfoListByTime(DeviceTypes.IMAGE_DEVICE, latestTimestampBase);
                            if (updateDevices.Count > 0)
                            {
                                itemMenuImage.Items.Clear();
                            }

                            foreach (var device in updateDevices)
                            {
                                var connection = device.FirstOrDefault(d => d.Field == CONNECTION);
                                string PNPDeviceID = device.FirstOrDefault(d => d.Field == DISTINCT_ID)?.Description;
                                string name = device.FirstOrDefault(d => d.Field == NAME)?.Description;

                                string fullID = PNPDeviceID + name;
                                if (PNPDeviceID != null && connection.Description.Equals(ConnectionStatus.CONNECTED.ToString()))
                                {
                                    if (!connectedDevice.ContainsKey(fullID))
                                    {
                                        connectedDevice[fullID] = new List<DeviceInfo>(device);
                                    }
                                }
                                else if (connectedDevice.ContainsKey(fullID) && connection.Description.Equals(ConnectionStatus.DISCONNECTED.ToString()))
                                {
                                    connectedDevice.Remove(fullID);
                                }
                            }

                            foreach (var device in connectedDevice)
                            {
                                var listInfo = device.Value;
                                if (itemMenuImage.Visibility != Visibility.Visible)
                                {
                                    itemMenuImage.Visibility = Visibility.Visible;
                                }

                                var deviceName = listInfo.FirstOrDefault(d => d.Field == NAME);
                                TreeViewItem tvi;
                                if (deviceName != null)
                                {
                                    tvi = new TreeViewItem { Header = deviceName.Description, Tag = listInfo };
                                }
                                else
                                {
                                    tvi = new TreeViewItem { Header = listInfo.First().Description, Tag = listInfo };
                                }

                                tvi.Selected += (sender, e) =>
                                {
                                    InfoContentGrid.ItemsSource = listInfo;
                                };

                                itemMenuImage.Items.Add(tvi);
                            }
                            break;

                        // Biometric queries use the type string "Biometric".
                        case BIOMETRIC_HEADER:
                            updateDevices = mDataManager.GetDeviceInfoListByTime(DeviceTypes.BIOMETRIC, latestTimestampBase);
                            
                            if (updateDevices.Count > 0)
                            {
                                itemMenuBiometric.Items.Clear();
                            }

                            foreach (var device in updateDevices)
                            {
                                var connection = device.FirstOrDefault(d => d.Field == CONNECTION);
                                string PNPDeviceID = device.FirstOrDefault(d => d.Field == DISTINCT_ID)?.Description;
                                string name = device.FirstOrDefault(d => d.Field == NAME)?.Description;

                                string fullID = PNPDeviceID + name;

                                if (PNPDeviceID != null && connection.Description.Equals(ConnectionStatus.CONNECTED.ToString()))
                                {
                                    if (!connectedDevice.ContainsKey(fullID))
                                    {
                                        connectedDevice[fullID] = new List<DeviceInfo>(device);
                                    }
                                }
                                else if (connectedDevice.ContainsKey(fullID) && connection.Description.Equals(ConnectionStatus.DISCONNECTED.ToString()))
                                {
                                    connectedDevice.Remove(fullID);
                                }
                            }

                            foreach (var device in connectedDevice)
                            {
                                var listInfo = device.Value;
                                if (itemMenuBiometric.Visibility != Visibility.Visible)
                                {
                                    itemMenuBiometric.Visibility = Visibility.Visible;
                                }

                                var deviceName = listInfo.FirstOrDefault(d => d.Field == NAME);
                                TreeViewItem tvi;
                                if (deviceName != null)
                                {
                                    tvi = new TreeViewItem { Header = deviceName.Description, Tag = listInfo };
                                }
                                else
                                {
                                    tvi = new TreeViewItem { Header = listInfo.First().Description, Tag = listInfo };
                                }

                                tvi.Selected += (sender, e) =>
                                {
                                    InfoContentGrid.ItemsSource = listInfo;
                                };

                                itemMenuBiometric.Items.Add(tvi);
                            }
                            break;

                        // HID queries use the type string "HIDClass".
                        case HID_HEADER:
                            updateDevices = mDataManager.GetDeviceInfoListByTime(DeviceTypes.HID, latestTimestampBase);
                            if (updateDevices.Count > 0)
                            {
                                itemMenuHID.Items.Clear();
                            }

                            foreach (var device in updateDevices)
                            {
                                var connection = device.FirstOrDefault(d => d.Field == CONNECTION);
                                string PNPDeviceID = device.FirstOrDefault(d => d.Field == DISTINCT_ID)?.Description;
                                string name = device.FirstOrDefault(d => d.Field == NAME)?.Description;

                                string fullID = PNPDeviceID + name;

                                if (PNPDeviceID != null && connection.Description.Equals(ConnectionStatus.CONNECTED.ToString()))
                                {
                                    if (!connectedDevice.ContainsKey(fullID))
                                    {
                                        connectedDevice[fullID] = new List<DeviceInfo>(device);
                                    }
                                }
                                else if (connectedDevice.ContainsKey(fullID) && connection.Description.Equals(ConnectionStatus.DISCONNECTED.ToString()))
                                {
                                    connectedDevice.Remove(fullID);
                                }
                            }

                            foreach (var device in connectedDevice)
                            {
                                var listInfo = device.Value;
                                if (itemMenuHID.Visibility != Visibility.Visible)
                                {
                                    itemMenuHID.Visibility = Visibility.Visible;
                                }

                                var deviceName = listInfo.FirstOrDefault(d => d.Field == NAME);
                                TreeViewItem tvi;
                                if (deviceName != null)
                                {
                                    tvi = new TreeViewItem { Header = deviceName.Description, Tag = listInfo };
                                }
                                else
                                {
                                    tvi = new TreeViewItem { Header = listInfo.First().Description, Tag = listInfo };
                                }

                                tvi.Selected += (sender, e) =>
                                {
                                    InfoContentGrid.ItemsSource = listInfo;
                                };

                                itemMenuHID.Items.Add(tvi);
                            }
                            break;

                        // Problem-device queries use the type string "Unknown". Unlike the other
                        // cases, there is no deduplication: each record that is not DISCONNECTED
                        // becomes its own node, so repeated records of one device appear as
                        // repeated children.
                        case PROB_DEVICE_HEADER:
                            updateDevices = mDataManager.GetDeviceInfoListByTime(DeviceTypes.PROBLEM_DEVICE, latestTimestampBase);
                            if (updateDevices.Count > 0)
                            {
                                itemMenuProblemDevice.Items.Clear();
                            }

                            foreach (var device in updateDevices)
                            {
                                var deviceName = device.FirstOrDefault(d => d.Field == NAME);

                                // we dont display disconnected device here
                                var connection = device.FirstOrDefault(d => d.Field == CONNECTION);
                                // Every record must carry a Connection Status row. Records with
                                // CONNECTED or any other non-disconnected status are kept.
                                if (connection.Description.Equals(ConnectionStatus.DISCONNECTED.ToString()))
                                {
                                    continue;
                                }

                                if (itemMenuProblemDevice.Visibility != Visibility.Visible)
                                {
                                    itemMenuProblemDevice.Visibility = Visibility.Visible;
                                }

                                TreeViewItem tvi;
                                if (deviceName != null)
                                {
                                    // An empty or null Name description is shown as "Unknown
                                    // Device". A missing Name row falls through to the first row's
                                    // text below.
                                    string text = string.IsNullOrEmpty(deviceName.Description) ? "Unknown Device" : deviceName.Description;
                                    tvi = new TreeViewItem { Header = text, Tag = device };
                                }
                                else
                                {
                                    tvi = new TreeViewItem { Header = device.First().Description, Tag = device };
                                }

                                // The foreach variable is scoped to each iteration, so each
                                // handler shows its own record. Tag is the record list itself,
                                // which lets writeTreeViewItems match it as List<DeviceInfo>.
                                tvi.Selected += (sender, e) =>
                                {
                                    InfoContentGrid.ItemsSource = device;
                                };

                                itemMenuProblemDevice.Items.Add(tvi);
                            }
                            break;
                    }
                }
                else if (mInfoMap[dataKey] is ObservableCollection<SystemInfo> systemInfos)
                {
                    // When the system view is active, the grid is pointed back at mSystemInfos
                    // before its contents are refilled.
                    if ((bool)hostName.Tag)
                    {
                        InfoContentGrid.ItemsSource = systemInfos;
                    }
                    // The lookup receives the base unchanged, including an empty one; what time it
                    // resolves to is decided by DataManager.
                    latestTimestampBase = mDataManager.GetLatestSystemTimestamp(latestTimestampBase);
                    // Records the system snapshot time this view was filled from.
                    mCurrentDataTime = latestTimestampBase;
                    var list = mDataManager.GetSystemInfoByTime(latestTimestampBase);

                    // With no grid source the query result is discarded and mSystemInfos keeps its
                    // previous rows. An empty or null result likewise leaves the rows untouched.
                    if (InfoContentGrid.ItemsSource != null)
                    {
                        if (list != null && list.Count > 0)
                        {
                            // Clearing and adding on the same instance keeps any binding to
                            // mSystemInfos live, unlike assigning a new collection.
                            mSystemInfos.Clear();
                            foreach (var model in list)
                            {
                                mSystemInfos.Add(model);
                            }

                            SystemInfo computerName = list.FirstOrDefault(d => d.Field == COMPUTER_NAME);
                            // The result must include a Computer Name row, since its description
                            // is read without a check. This header is the string
                            // DeviceTree_SelectedItemChanged compares by reference to recognise
                            // the host node.
                            hostName.Header = computerName.Description;
                        }
                    }
                }
                
            }

            // Reached after both branches and after a header that is not in mInfoMap, which leaves
            // the display unchanged.
            mIsUpdating = false;
        }

        /// <summary>
        /// Replaces the log list with the records between the two compact times. Each row is an
        /// anonymous object, and LogDiary_SelectionChanged reads its properties through dynamic, so
        /// renaming a property here breaks that handler at run time.
        /// </summary>
        private void updateLogDiary(string startTime, string endTime)
        {
            LogDiary.Items.Clear();
            Trace.WriteLine("get record from [" + startTime + "] to [" + endTime + "]");
            // Each record is a positional list. Index 3 is preferred for the label, falling back
            // to index 0, with index 1 appended. Indices 2 and 9 feed the version columns, 4 and 5
            // the times, and 6 to 8 the log columns. Indices 0, 1, 3, 4 and 10 to 13 also go on
            // the row for LogDiary_SelectionChanged. A record with fewer than fourteen entries
            // throws.
            var updateDevices = mDataManager.GetRecordListByTime(startTime, endTime);
            foreach (var device in updateDevices)
            {
                string description = device[3].Description;
                if (string.IsNullOrEmpty(description))
                {
                    description = device[0].Description;
                }
                // Timestamp and EventTime both take index 4, and Name keeps index 3 even when Info
                // fell back to index 0. DeviceConnection always joins two parts with a space,
                // which the selection handler splits apart again.
                LogDiary.Items.Add(new
                {
                    Info = description + " " + device[1].Description,
                    LOG = device[6].Description,
                    EventTime = device[4].Description,
                    RecordTime = device[5].Description,
                    Log_1 = device[7].Description,
                    Log_2 = device[8].Description,
                    BIOS_Ver = device[2].Description,
                    Drv_Ver = device[9].Description,
                    Timestamp = device[4].Description,
                    DeviceConnection = device[0].Description + " " + device[1].Description,
                    Name = device[3].Description,
                    EDID = device[10].Description,
                    HubInstance = device[11].Description,
                    PortNumber = device[12].Description,
                    Desc = device[13].Description,
                });
            }
        }

        /// <summary>
        /// After the user picks a .db file, opens it and fills the log with the hour ending at the
        /// newest device timestamp. If the database has no device timestamp, the range pickers and
        /// log are left as they were.
        /// </summary>
        private void onOpenFileClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                DefaultExt = ".db",
                Filter = "Database Files (*.db)|*.db"
            };

            bool? result = openFileDialog.ShowDialog();

            if (result == true)
            {
                string filePath = openFileDialog.FileName;
                // The grid and tree are not refreshed here. They fill when a log entry or a tree
                // node is selected.
                mDataManager.OpenDatabase(filePath);

                // default showing last 1hr data
                mTargetEndTime = mDataManager.GetLatestDeviceTimestamp();
                if(string.IsNullOrEmpty(mTargetEndTime))
                {
                    return;
                }

                // The stored value must be exactly fourteen digits in yyyyMMddHHmmss form, or
                // ParseExact throws. For example, an end ending in 120000 gives a start ending in
                // 110000, and an end at 003000 moves the start into the previous day through
                // AddHours.
                DateTime dateTime = DateTime.ParseExact(mTargetEndTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                DateTime startDateTime = dateTime.AddHours(-1);
                mTargetStartTime = startDateTime.ToString("yyyyMMddHHmmss");

                // Setting the pickers raises their change handlers, which rewrite mTargetStartTime
                // and mTargetEndTime with the same compact values computed here.
                StartDatetimeInput.Value = startDateTime;
                EndDatetimeInput.Value = dateTime;

                // Loads the log for the one-hour window computed above.
                updateLogDiary(mTargetStartTime, mTargetEndTime);
            }
        }

        private void onAboutClick(object sender, RoutedEventArgs e)
        {
            AboutWindow aboutWindow = new AboutWindow();
            // Show opens the window without blocking, so the main window stays usable while it is
            // open.
            aboutWindow.Show();
        }

        /// <summary>
        /// Rebuilds the system rows and then every category at targetTime, with an empty value
        /// meaning now. Categories are queried in a fixed order, and each replaces only its own
        /// children.
        /// </summary>
        private void refreshAllData(string targetTime = "")
        {
            // A refresh requested while a rebuild is in progress is dropped, not queued.
            if (mIsUpdating)
            {
                return;
            }

            // Assigning the grid here keeps the null-source guard in updateInfoContent from
            // skipping the device passes while the system view is active.
            if ((bool)hostName.Tag)
            {
                InfoContentGrid.ItemsSource = mSystemInfos;
            }
            updateInfoContent(SYSTEM_HEADER, targetTime);
            updateInfoContent(AUDIO_HEADER, targetTime);
            updateInfoContent(CAMERAS_HEADER, targetTime);
            updateInfoContent(MONITORS_HEADER, targetTime);
            updateInfoContent(KEYBOARD_HEADER, targetTime);
            updateInfoContent(MICE_HEADER, targetTime);
            updateInfoContent(NETWORK_ADAPTER_HEADER, targetTime);
            updateInfoContent(IMAGE_HEADER, targetTime);
            updateInfoContent(BIOMETRIC_HEADER, targetTime);
            updateInfoContent(HID_HEADER, targetTime);
            updateInfoContent(PROB_DEVICE_HEADER, targetTime);
        }

        /// <summary>
        /// A cleared picker leaves the previous end time in place. A new value takes effect only on
        /// the next log reload.
        /// </summary>
        private void onEndDatetimeInputChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (EndDatetimeInput.Value.HasValue)
            {
                mTargetEndTime = EndDatetimeInput.Value.Value.ToString("yyyyMMddHHmmss");
                Trace.WriteLine("set tartget end time to: " + mTargetEndTime);
            }
        }

        /// <summary>
        /// Same as the end picker. Nothing checks that the start comes before the end.
        /// </summary>
        private void onStartDatetimeInputChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (StartDatetimeInput.Value.HasValue)
            {
                mTargetStartTime = StartDatetimeInput.Value.Value.ToString("yyyyMMddHHmmss");
                Trace.WriteLine("set tartget start time to: " + mTargetStartTime);
            }
        }

        /// <summary>
        /// Reloads the log with the current picker range without touching the tree or grid.
        /// </summary>
        private void onIconClick(object sender, RoutedEventArgs e)
        {
            updateLogDiary(mTargetStartTime, mTargetEndTime);
        }

        /// <summary>
        /// Toggles live mode. Starting it requires an open database, hides the system view, locks
        /// the range controls, and launches a polling thread. Stopping it cancels the thread and
        /// unlocks the controls. hostName.Tag stays false after stopping until the host node is
        /// selected again.
        /// </summary>
        private void onBtnLiveClick(object sender, RoutedEventArgs e)
        {
            if (!mDataManager.IsDatabaseOpen())
            {
                System.Windows.MessageBox.Show("No Database Connected!", "Information", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Trace.WriteLine("onBtnLiveClick, to: " + (!mIsLive).ToString());
            // The dot colour is changed on the shared brush resource, so every element using
            // liveButtonDotColor turns red or gray together.
            SolidColorBrush colorResource = (SolidColorBrush)FindResource("liveButtonDotColor");
            
            if (!mIsLive)
            {
                LogDiary.Items.Clear();
                // Turning the system view off stops refreshes from switching the grid back to
                // mSystemInfos during live mode.
                hostName.Tag = false;

                liveButton.Background = new SolidColorBrush(Colors.LightGray);
                colorResource.Color = Colors.Red;
                StartDatetimeInput.IsEnabled = false;
                EndDatetimeInput.IsEnabled = false;
                refreshIcon.IsEnabled = false;

                // update every 0.5sec
                var cancellationToken = mCancellationTokenSource.Token;
                // Each pass checks for cancellation, runs the query and log update synchronously
                // on the UI thread, then sleeps. The period is therefore 500 ms plus the time the
                // update takes, and a stop takes effect at the next check.
                Thread updateThread = new Thread(() =>
                {
                    while (true)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        // Invoke blocks the worker until the UI thread finishes, so ticks never
                        // overlap, and the log list is only ever touched from the UI thread.
                        Dispatcher.Invoke(() =>
                        {
                            var lastUpdateTime = mDataManager.GetLatestDeviceTimestamp();
                            // This return leaves only the lambda, so an empty database skips this
                            // tick and polling continues.
                            if (string.IsNullOrEmpty(lastUpdateTime))
                            {
                                return;
                            }
                            
                            // Each tick shows the hour ending at the newest device timestamp, the
                            // same window onOpenFileClick uses, moving forward as new records
                            // arrive.
                            DateTime dateTime = DateTime.ParseExact(lastUpdateTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                            DateTime startDateTime = dateTime.AddHours(-1);
                            string startTime = startDateTime.ToString("yyyyMMddHHmmss");
                            updateLogDiary(startTime, lastUpdateTime);
                        });

                        Thread.Sleep(500);
                    }
                });

                // The lambda captures the cancellationToken variable rather than its value, so
                // reassigning it before Start makes the thread watch this fresh source. Without
                // the reassignment, a source cancelled by an earlier stop would end the new thread
                // on its first check.
                mCancellationTokenSource = new CancellationTokenSource();
                cancellationToken = mCancellationTokenSource.Token;
                updateThread.Start();
                mIsLive = true;
            }
            else 
            {
                // The thread exits at its next cancellation check, so one more tick can run after
                // this click.
                mCancellationTokenSource.Cancel();

                mIsLive = false;
                liveButton.Background = new SolidColorBrush(Colors.Transparent);
                colorResource.Color = Colors.Gray;
                StartDatetimeInput.IsEnabled = true;
                EndDatetimeInput.IsEnabled = true;
                refreshIcon.IsEnabled = true;
            }
        }

        /// <summary>
        /// Turns a picked log row into a point in time: rebuilds the whole tree and system rows at
        /// that time, then, for a row whose type is a known device type, replaces the grid with
        /// that device's rows fetched from the database. The row is read through dynamic, so it
        /// must carry the property names set in updateLogDiary.
        /// </summary>
        private void LogDiary_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            dynamic selectedItem = LogDiary.SelectedItem;
            if (selectedItem != null)
            {
                // Newlines, slashes and colons are stripped. A value laid out as date, newline and
                // time therefore becomes the fourteen-digit compact form used for every query
                // below.
                string result = selectedItem.Timestamp.Replace("\n", "").Replace("/", "").Replace(":", "");

                // Later category selections in the tree query at this same time.
                mSelectedPNPTime = result;

                {
                    // Collapsing first means only categories that get at least one connected
                    // device during the refresh become visible again.
                    clearDeviceTreeVisibility();
                    refreshAllData(result);

                    {
                        // Element 0 is the record's type text and element 1 the first word of its
                        // second part. Because the text always contains a space, index 1 exists
                        // even when that part is empty.
                        string[] deviceConnection = selectedItem.DeviceConnection.Split(' ');

                        // The match is exact and case-sensitive, while the comparisons below
                        // ignore case. A row whose type is not a DeviceTypes value leaves the grid
                        // as refreshAllData set it.
                        if (IsDeviceType(deviceConnection[0]))
                        {
                            string deviceType = deviceConnection[0];
                            if (deviceType.Equals(DeviceTypes.MONITOR, StringComparison.OrdinalIgnoreCase))
                            {
                                // Builds the same view as a monitor tree node: controller rows
                                // without the raw EDID row, followed by the decoded specification,
                                // both looked up by the row's EDID.
                                var edid = mDataManager.GetSpecifiedMonitorInfo(result, selectedItem.EDID);
                                List<DeviceInfo> targetDeviceInfos = mDataManager.GetMonitorDeviceInfoByEDID(result, selectedItem.EDID);
                                List<DeviceInfo> controllerInfo = targetDeviceInfos.Where(d => d.Field != EDID).ToList();
                                controllerInfo.AddRange(edid);
                                InfoContentGrid.ItemsSource = controllerInfo;
                            }
                            else if (deviceType.Equals(DeviceTypes.NETWORK_ADAPTER, StringComparison.OrdinalIgnoreCase))
                            {
                                // Network adapters are matched by hub instance and port number
                                // plus the second word of the connection text.
                                List<DeviceInfo> targetDeviceInfos = mDataManager.GetSpecifiedEthernetInfoByConnection(result, selectedItem.HubInstance, selectedItem.PortNumber, deviceConnection[1]);
                                InfoContentGrid.ItemsSource = targetDeviceInfos;
                            }
                            else
                            {
                                // Other devices are matched by hub instance and port number,
                                // narrowed by type, name, description and the second word of the
                                // connection text.
                                List<DeviceInfo> targetDeviceInfos = mDataManager.GetSpecifiedTypeDeviceInfoByPortNumber(result, selectedItem.HubInstance, selectedItem.PortNumber, deviceType, selectedItem.Name, selectedItem.Desc, deviceConnection[1]);
                                InfoContentGrid.ItemsSource = targetDeviceInfos;
                            }
                        }
                    }
                }
            }
        }

        private void InfoContentGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Saves a text report after the user picks a file. It contains a system section from
        /// mSystemInfos, then a walk of the host node's tree, writing each category as a section
        /// and each device leaf's Tag rows. StreamWriter overwrites an existing file at that path.
        /// </summary>
        private void createReport(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.FileName = DateTime.Now.ToString("yyyyMMddHHmmss") + "_report"; // set default filename
            dialog.DefaultExt = ".txt"; // set default extension
            dialog.Filter = "Text documents (.txt)|*.txt"; // set filter for .txt files
            dialog.Title = "Save report at..."; // set dialog title
            bool? result = dialog.ShowDialog();
            // if user confirmed, write the report
            if (result == true)
            {
                // write string to selected file
                using (StreamWriter writer = new StreamWriter(dialog.FileName))
                {
                    // The system section reflects the last refill of mSystemInfos, not necessarily
                    // the time of the visible tree.
                    writer.WriteLine("(" + SYSTEM_HEADER + ")");
                    foreach (var item in mSystemInfos)
                    {
                        writer.WriteLine(item.Field + ": " + item.Description);
                    }
                   
                    writer.WriteLine();
                    // Starting at the host node makes every category a heading and every device
                    // leaf a list of Field and Description lines.
                    writeTreeViewItems(writer, hostName);
                }
            }
        }

        /// <summary>
        /// This writes recursively. A child with its own items becomes a "(header)" section
        /// heading, and each leaf writes its own rows once, even where siblings share its header.
        /// A blank line follows every child.
        /// </summary>
        private void writeTreeViewItems(StreamWriter writer, TreeViewItem parentItem)
        {
            foreach (TreeViewItem childItem in parentItem.Items)
            {
                // A category with no children is a leaf here. Its parent header is the computer
                // name, which matches no case, so it writes only the blank line.
                if (childItem.HasItems)
                {
                    writer.WriteLine("(" + childItem.Header + ")");
                    writeTreeViewItems(writer, childItem);
                }
                else
                {
                    // The parent's header decides which category list is searched, so a leaf's
                    // parent must be one of the itemMenu nodes for its rows to be written.
                    string header = ((TreeViewItem)childItem.Parent).Header.ToString();
                    switch (header)
                    {
                        // Each case scans its category's children for the same TreeViewItem
                        // instance and writes that leaf's rows when its Tag is a List<DeviceInfo>.
                        case AUDIO_HEADER:
                            if (itemMenuAudio != null)
                            {
                                foreach (TreeViewItem item in itemMenuAudio.Items)
                                {
                                    if (childItem == item)
                                    {
                                        if (childItem.Tag is List<DeviceInfo> tag)
                                        {
                                            foreach (var model in tag)
                                            {
                                                writer.WriteLine(model.Field + ": " + model.Description);
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        case CAMERAS_HEADER:
                            if (itemMenuCamera != null)
                            {
                                foreach (TreeViewItem item in itemMenuCamera.Items)
                                {
                                    if (childItem == item)
                                    {
                                        if (childItem.Tag is List<DeviceInfo> tag)
                                        {
                                            foreach (var model in tag)
                                            {
                                                writer.WriteLine(model.Field + ": " + model.Description);
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        case MONITORS_HEADER:
                            if (itemMenuMonitor != null)
                            {
                                foreach (TreeViewItem item in itemMenuMonitor.Items)
                                {
                                    if (childItem == item)
                                    {
                                        if (childItem.Tag is List<DeviceInfo> tag)
                                        {
                                            foreach (var model in tag)
                                            {
                                                writer.WriteLine(model.Field + ": " + model.Description);
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        case KEYBOARD_HEADER:
                            if (itemMenuKeyboard != null)
                            {
                                foreach (TreeViewItem item in itemMenuKeyboard.Items)
                                {
                                    if (childItem == item)
                                    {
                                        if (childItem.Tag is List<DeviceInfo> tag)
                                        {
                                            foreach (var model in tag)
                                            {
                                                writer.WriteLine(model.Field + ": " + model.Description);
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        case MICE_HEADER:
                            if (itemMenuMice != null)
                            {
                                foreach (TreeViewItem item in itemMenuMice.Items)
                                {
                                    if (childItem == item)
                                    {
                                        if (childItem.Tag is List<DeviceInfo> tag)
                                        {
                                            foreach (var model in tag)
                                            {
                                                writer.WriteLine(model.Field + ": " + model.Description);
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        case NETWORK_ADAPTER_HEADER:
                            if (itemMenuNet != null)
                            {
                                foreach (TreeViewItem item in itemMenuNet.Items)
                                {
                                    if (childItem == item)
                                    {
                                        if (childItem.Tag is List<DeviceInfo> tag)
                                        {
                                            foreach (var model in tag)
                                            {
                                                writer.WriteLine(model.Field + ": " + model.Description);
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        case IMAGE_HEADER:
                            if (itemMenuImage != null)
                            {
                                foreach (TreeViewItem item in itemMenuImage.Items)
                                {
                                    if (childItem == item)
                                    {
                                        if (childItem.Tag is List<DeviceInfo> tag)
                                        {
                                            foreach (var model in tag)
                                            {
                                                writer.WriteLine(model.Field + ": " + model.Description);
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        case BIOMETRIC_HEADER:
                            if (itemMenuBiometric != null)
                            {
                                foreach (TreeViewItem item in itemMenuBiometric.Items)
                                {
                                    if (childItem == item)
                                    {
                                        if (childItem.Tag is List<DeviceInfo> tag)
                                        {
                                            foreach (var model in tag)
                                            {
                                                writer.WriteLine(model.Field + ": " + model.Description);
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        case HID_HEADER:
                            if (itemMenuHID != null)
                            {
                                foreach (TreeViewItem item in itemMenuHID.Items)
                                {
                                    if (childItem == item)
                                    {
                                        if (childItem.Tag is List<DeviceInfo> tag)
                                        {
                                            foreach (var model in tag)
                                            {
                                                writer.WriteLine(model.Field + ": " + model.Description);
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        // Problem-device leaves carry the query's record list itself as Tag, which
                        // still matches List<DeviceInfo> and is written the same way.
                        case PROB_DEVICE_HEADER:
                            if (itemMenuProblemDevice != null)
                            {
                                foreach (TreeViewItem item in itemMenuProblemDevice.Items)
                                {
                                    if (childItem == item)
                                    {
                                        if (childItem.Tag is List<DeviceInfo> tag)
                                        {
                                            foreach (var model in tag)
                                            {
                                                writer.WriteLine(model.Field + ": " + model.Description);
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
                // Written after every child, so each device's rows and each section end with a
                // blank line.
                writer.WriteLine();
            }
        }

        private static bool IsDeviceType(string type)
        {
            var fieldInfos = typeof(DeviceTypes).GetFields();
            // GetFields returns the public constants of DeviceTypes, and GetValue(null) reads each
            // literal. The match is ordinal and case-sensitive; for example, "Monitor" matches and
            // "monitor" does not.
            return fieldInfos.Any(f => f.GetValue(null).ToString() == type);
        }

        /// <summary>
        /// Hides every category without removing its children. updateInfoContent makes a category
        /// visible again only when it adds at least one device to it.
        /// </summary>
        private void clearDeviceTreeVisibility()
        {
            itemMenuAudio.Visibility = Visibility.Collapsed;
            itemMenuCamera.Visibility = Visibility.Collapsed;
            itemMenuMonitor.Visibility = Visibility.Collapsed;
            itemMenuKeyboard.Visibility = Visibility.Collapsed;
            itemMenuMice.Visibility = Visibility.Collapsed;
            itemMenuNet.Visibility = Visibility.Collapsed;
            itemMenuImage.Visibility = Visibility.Collapsed;
            itemMenuBiometric.Visibility = Visibility.Collapsed;
            itemMenuHID.Visibility = Visibility.Collapsed;
            itemMenuProblemDevice.Visibility = Visibility.Collapsed;
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // Live polling is stopped first, since its foreground thread would keep the process
            // alive. Buffered trace output is flushed before the listener and its file stream are
            // closed, so the last lines are kept.
            mCancellationTokenSource.Cancel();
            Trace.Flush();
            mLogListener.Close();
        }
        #endregion
    }
}
