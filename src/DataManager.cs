/*
 * Reads device events, system snapshots and monitor EDIDs out of a SQLite database through one
 * shared instance whose connection OpenDatabase sets. Each public query builds a SELECT and hands
 * it to readRows, which returns every column as text. The rows are then labelled by position with
 * MainWindow field names, and the stored yyyyMMddHHmmss times are reformatted for display. Those
 * times are fixed-width digits, so comparing them and taking MAX of them as text follows time
 * order. GetSpecifiedMonitorInfo alone reads no table: it decodes an EDID that is given as hex.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DataViewer
{
    /// <summary>
    /// Reads the device-event database (src/schema.sql) that the recorder writes. Times are taken
    /// in the compact yyyyMMddHHmmss form; until a database is open every query returns an empty
    /// list or "".
    /// </summary>
    public class DataManager
    {
        /// <summary>
        /// The only instance, since the constructor is private; every caller shares its one
        /// connection, so OpenDatabase from any caller switches the database for all of them.
        /// </summary>
        public static DataManager Instance { get; } = new DataManager();

        /// <summary>
        /// The positions here must line up with DEVICE_FIELDS, because toDeviceInfos labels each
        /// column by its index, and Timestamp must stay last because only the last column is
        /// reformatted as a time.
        /// </summary>
        private const string DEVICE_COLUMNS = "DockID, Connection, Name, DeviceType, Description, Port, VID, PID, HubPath, PortNumber, DistinctID, Manufacturer, EDID, Timestamp";
        /// <summary>
        /// GetRecordListByTime splits this text on ", " to get its field names and reformats
        /// columns 4 and 5 as times, so the separator and the places of Timestamp and RecordTime
        /// must not change.
        /// </summary>
        private const string RECORD_COLUMNS = "DeviceType, Connection, BIOSVersion, Name, Timestamp, RecordTime, Log, Log1, Log2, DriverVersion, EDID, HubPath, PortNumber, Description";
        /// <summary>
        /// Kept in the same order as SYSTEM_FIELDS, with Timestamp last for the same reason as in
        /// DEVICE_COLUMNS.
        /// </summary>
        private const string SYSTEM_COLUMNS = "ComputerName, Connection, OSType, BIOSVersion, BIOSNVMVersion, GPUDriverProvider, GPUDescription, GPUDriverVersion, GPUDriverProvider2, GPUDescription2, GPUDriverVersion2, DisplayLinkVersion, Timestamp";

        /// <summary>
        /// Display labels for DEVICE_COLUMNS, one per column in the same order; the HubPath column
        /// is labelled with HUB_DISTINCT_ID.
        /// </summary>
        private static readonly string[] DEVICE_FIELDS =
        {
            MainWindow.DOCK_ID, MainWindow.CONNECTION, MainWindow.NAME, MainWindow.DEVICE_TYPE, MainWindow.DESCRIPTION,
            MainWindow.PORT, MainWindow.VID, MainWindow.PID, MainWindow.HUB_DISTINCT_ID, MainWindow.PORT_NUMBER,
            MainWindow.DISTINCT_ID, MainWindow.MANUFACTURER, MainWindow.EDID, MainWindow.TIMESTAMP
        };

        /// <summary>
        /// Display labels for SYSTEM_COLUMNS, matched by position.
        /// </summary>
        private static readonly string[] SYSTEM_FIELDS =
        {
            MainWindow.COMPUTER_NAME, MainWindow.CONNECTION, MainWindow.OS_TYPE, MainWindow.BIOS_VERSION, MainWindow.BIOS_NVM_VERSION,
            MainWindow.GPU_DRIVER_PROVIDER, MainWindow.GPU_DES, MainWindow.GPU_DRIVER_VER, MainWindow.GPU_DRIVER_PROVIDER_2,
            MainWindow.GPU_DES_2, MainWindow.GPU_DRIVER_VER_2, MainWindow.DISPLAY_LINK_VER, MainWindow.TIMESTAMP
        };

        /// <summary>
        /// The established timings, from byte 35 bit 7 down to byte 37 bit 7.
        /// </summary>
        private static readonly string[] ESTABLISHED_TIMINGS =
        {
            "720x400@70Hz", "720x400@88Hz", "640x480@60Hz", "640x480@67Hz", "640x480@72Hz", "640x480@75Hz",
            "800x600@56Hz", "800x600@60Hz", "800x600@72Hz", "800x600@75Hz", "832x624@75Hz", "1024x768@87Hz",
            "1024x768@60Hz", "1024x768@70Hz", "1024x768@75Hz", "1280x1024@75Hz", "1152x870@75Hz"
        };

        /// <summary>
        /// A standard timing's width to height, by the top two bits of its second byte.
        /// </summary>
        private static readonly int[][] STANDARD_TIMING_RATIOS = { new[] { 16, 10 }, new[] { 4, 3 }, new[] { 5, 4 }, new[] { 16, 9 } };

        /// <summary>
        /// Null until OpenDatabase runs; readRows checks it and returns no rows while it is null.
        /// </summary>
        private SQLiteConnection mConnection;

        private DataManager()
        {
        }

        public void OpenDatabase(string path)
        {
            // Closes the previous database first, so reopening does not leave its connection open;
            // the new one serves every later query.
            mConnection?.Close();
            mConnection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path }.ToString());
            mConnection.Open();
        }

        public bool IsDatabaseOpen()
        {
            // Only tells whether OpenDatabase has assigned a connection; the connection's State is
            // not looked at.
            return mConnection != null;
        }

        public string GetLatestDeviceTimestamp()
        {
            // Text MAX works as time MAX because every stored time has the same fourteen digits;
            // an empty table gives NULL, which comes back as "".
            return readValue("SELECT MAX(Timestamp) FROM Device");
        }

        public List<List<DeviceInfo>> GetDeviceInfoListByTime(string type, string time)
        {
            // Returns every event of the type up to and including the time, not only the newest
            // per device; ordering by rowid after Timestamp keeps events written in the same
            // second in the order they were written.
            return readRows("SELECT " + DEVICE_COLUMNS + " FROM Device WHERE DeviceType = @type AND Timestamp <= @time ORDER BY Timestamp, rowid",
                ("@type", type), ("@time", time)).Select(toDeviceInfos).ToList();
        }

        /// <summary>
        /// Each record is laid out as updateLogDiary reads it by index; the event and record times
        /// are yyyy/MM/dd newline HH:mm:ss.
        /// </summary>
        public List<List<DeviceInfo>> GetRecordListByTime(string startTime, string endTime)
        {
            // Field holds the raw column name here, not a MainWindow label.
            string[] fields = RECORD_COLUMNS.Split(", ");
            // Both ends are inclusive. Columns 4 and 5 are Timestamp and RecordTime; for example
            // 20260301100000 becomes 2026/03/01, a newline, then 10:00:00.
            return readRows("SELECT " + RECORD_COLUMNS + " FROM Device WHERE Timestamp >= @start AND Timestamp <= @end ORDER BY Timestamp, rowid",
                ("@start", startTime), ("@end", endTime))
                .Select(row => row.Select((value, i) => new DeviceInfo
                {
                    Field = fields[i],
                    Description = i == 4 || i == 5 ? formatTime(value, "yyyy/MM/dd\nHH:mm:ss") : value
                }).ToList()).ToList();
        }

        /// <summary>
        /// An empty time asks for the newest snapshot of all.
        /// </summary>
        public string GetLatestSystemTimestamp(string time)
        {
            // With snapshots at 20260301090000 and 20260301103000, a time of 20260301102959 gives
            // the earlier one; a time before both gives no row and so "".
            return readValue("SELECT MAX(Timestamp) FROM System WHERE @time = '' OR Timestamp <= @time", ("@time", time));
        }

        public List<SystemInfo> GetSystemInfoByTime(string time)
        {
            // Needs an exact Timestamp, such as one from GetLatestSystemTimestamp; if several
            // snapshots share it, rowid DESC picks the one written last.
            var row = readRows("SELECT " + SYSTEM_COLUMNS + " FROM System WHERE Timestamp = @time ORDER BY rowid DESC LIMIT 1", ("@time", time)).FirstOrDefault();
            if (row == null)
            {
                return new List<SystemInfo>();
            }

            // Only the last column, Timestamp, is reformatted.
            return row.Select((value, i) => new SystemInfo
            {
                Field = SYSTEM_FIELDS[i],
                Description = i == row.Length - 1 ? formatTime(value, "yyyy/MM/dd HH:mm:ss") : value
            }).ToList();
        }

        public List<DeviceInfo> GetMonitorDeviceInfoByEDID(string time, string edid)
        {
            // The edid must equal the stored EDID text for the record to match.
            return readNewestDevice(time, ("DeviceType", MainWindow.DeviceTypes.MONITOR), ("EDID", edid));
        }

        public List<DeviceInfo> GetSpecifiedEthernetInfoByConnection(string time, string hubPath, string portNumber, string connection)
        {
            // Ethernet events are told apart only by hub path, port number and connection status,
            // not by name or description.
            return readNewestDevice(time, ("DeviceType", MainWindow.DeviceTypes.NETWORK_ADAPTER), ("HubPath", hubPath),
                ("PortNumber", portNumber), ("Connection", connection));
        }

        public List<DeviceInfo> GetSpecifiedTypeDeviceInfoByPortNumber(string time, string hubPath, string portNumber, string type, string name, string description, string connection)
        {
            // Each of these values must equal its stored column, with NULL counting as ""; a
            // single differing value gives an empty list.
            return readNewestDevice(time, ("DeviceType", type), ("HubPath", hubPath), ("PortNumber", portNumber),
                ("Name", name), ("Description", description), ("Connection", connection));
        }

        /// <summary>
        /// Decodes the 128-byte EDID base block, given as hex digits. The time is not needed for
        /// that; a shorter EDID gives no rows.
        /// </summary>
        public List<DeviceInfo> GetSpecifiedMonitorInfo(string time, string edid)
        {
            var monitor = new List<DeviceInfo>();
            // 256 hex digits make the 128-byte base block; any bytes after it are converted but
            // not read. An odd-length string or one with a non-hex character makes
            // Convert.FromHexString throw.
            if (edid.Length < 256)
            {
                return monitor;
            }

            byte[] b = Convert.FromHexString(edid);
            // Bytes 8 and 9 form a big-endian word that holds three 5-bit letters, with 1 standing
            // for A.
            int manufacturer = b[8] << 8 | b[9];
            // Shifts 10, 5 and 0 take the letters from the top down; for example, the word 0x0443
            // splits into 1, 2 and 3 and gives ABC.
            string manufacturerId = new string(new[] { 10, 5, 0 }.Select(shift => (char)('A' - 1 + (manufacturer >> shift & 0x1F))).ToArray());

            // Entry i of ESTABLISHED_TIMINGS is tested against byte 35 + i / 8 with mask 0x80 >> i
            // % 8, so entry 8 is byte 36 bit 7 and entry 16 is byte 37 bit 7.
            var modes = ESTABLISHED_TIMINGS.Where((mode, i) => (b[35 + i / 8] & 0x80 >> i % 8) != 0).ToList();
            // Eight two-byte standard timing slots fill bytes 38 to 53.
            for (int i = 38; i < 54; i += 2)
            {
                // The pair 1, 1 marks an unused slot.
                if (b[i] == 1 && b[i + 1] == 1)
                {
                    continue;
                }

                // Example: bytes 0x71 and 0x4F give a width of (113 + 31) * 8 = 1152 and ratio
                // index 1 (4:3), so the height is 1152 * 3 / 4 = 864. The refresh is 15 + 60,
                // hence 1152x864@75Hz.
                int width = (b[i] + 31) * 8;
                int[] ratio = STANDARD_TIMING_RATIOS[b[i + 1] >> 6];
                modes.Add(width + "x" + width * ratio[1] / ratio[0] + "@" + ((b[i + 1] & 0x3F) + 60) + "Hz");
            }

            string name = "";
            // The four 18-byte descriptors start at 54, 72, 90 and 108; one whose first three
            // bytes are zero and whose tag byte is 0xFC holds the monitor name.
            foreach (int start in new[] { 54, 72, 90, 108 })
            {
                if (b[start] == 0 && b[start + 1] == 0 && b[start + 2] == 0 && b[start + 3] == 0xFC)
                {
                    // The name is the 13 bytes after the tag and one more byte, cut at the first
                    // newline and trimmed. The first matching descriptor wins, and with none the
                    // name stays "".
                    name = Encoding.ASCII.GetString(b, start + 5, 13).Split('\n')[0].Trim();
                    break;
                }
            }

            add(monitor, MainWindow.MANUFACTURER_ID, manufacturerId);
            // Unlike the manufacturer word, the product code is little-endian.
            add(monitor, MainWindow.PRODUCT_ID, (b[11] << 8 | b[10]).ToString("X4"));
            // Bytes 12 to 15, read little-endian and written as a decimal number.
            add(monitor, MainWindow.SERIAL_NUMBER, BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(12)).ToString());
            add(monitor, MainWindow.WEEK_OF_MANUFACTURE, b[16].ToString());
            // The year byte counts from 1990, so 28 gives 2018.
            add(monitor, MainWindow.YEAR_OF_MANUFACTURE, (b[17] + 1990).ToString());
            add(monitor, MainWindow.EDID_VER, b[18] + "." + b[19]);
            // Only bit 7 of byte 20 is used.
            add(monitor, MainWindow.VIDEO_INPUT_DEF, (b[20] & 0x80) != 0 ? "Digital" : "Analog");
            // Width and height in whole centimetres, then their quotient; 60 and 34 give 1.76:1.
            add(monitor, MainWindow.DISPLAY_SIZE_AND_ASPECT_RATIO, string.Format(CultureInfo.InvariantCulture, "{0} x {1} cm, {2:0.00}:1", b[21], b[22], (double)b[21] / b[22]));
            // The byte stores gamma times 100 minus 100, so 120 gives 2.20.
            add(monitor, MainWindow.DISPLAY_GAMMA, ((b[23] + 100) / 100.0).ToString("0.00", CultureInfo.InvariantCulture));
            add(monitor, MainWindow.SUPPORTED_VIDEO_MODES, string.Join(", ", modes));
            add(monitor, MainWindow.MONITOR_NAME, name);
            return monitor;
        }

        private static void add(List<DeviceInfo> rows, string field, string description)
        {
            rows.Add(new DeviceInfo { Field = field, Description = description });
        }

        /// <summary>
        /// The newest device record at or before time whose columns hold the given values.
        /// </summary>
        private List<DeviceInfo> readNewestDevice(string time, params (string column, string value)[] matches)
        {
            // Column names go into the SQL text and also become the parameter names, so they must
            // be plain column names from this class. IFNULL lets a NULL column match "", the value
            // readRows reports for NULL, so values copied from an earlier result match again.
            string where = string.Concat(matches.Select(m => " AND IFNULL(" + m.column + ", '') = @" + m.column));
            // The newest Timestamp wins, and among equal times the row written last.
            var row = readRows("SELECT " + DEVICE_COLUMNS + " FROM Device WHERE Timestamp <= @time" + where + " ORDER BY Timestamp DESC, rowid DESC LIMIT 1",
                matches.Select(m => ("@" + m.column, m.value)).Append(("@time", time)).ToArray()).FirstOrDefault();
            return row == null ? new List<DeviceInfo>() : toDeviceInfos(row);
        }

        /// <summary>
        /// The row must have the 14 columns of DEVICE_COLUMNS; each is labelled by index, and the
        /// last, Timestamp, becomes yyyy/MM/dd HH:mm:ss.
        /// </summary>
        private static List<DeviceInfo> toDeviceInfos(string[] row)
        {
            return row.Select((value, i) => new DeviceInfo
            {
                Field = DEVICE_FIELDS[i],
                Description = i == row.Length - 1 ? formatTime(value, "yyyy/MM/dd HH:mm:ss") : value
            }).ToList();
        }

        /// <summary>
        /// Turns a stored yyyyMMddHHmmss time into the given form; anything else stays as it is.
        /// </summary>
        private static string formatTime(string time, string format)
        {
            // An empty or otherwise unparsable value, such as "" from a NULL column, comes back
            // unchanged.
            return DateTime.TryParseExact(time, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value)
                ? value.ToString(format, CultureInfo.InvariantCulture)
                : time;
        }

        private string readValue(string sql, params (string name, string value)[] parameters)
        {
            // The first column of the first row; no row, and so also no open database, gives "".
            return readRows(sql, parameters).FirstOrDefault()?[0] ?? "";
        }

        /// <summary>
        /// Every column as text, NULL as "".
        /// </summary>
        private List<string[]> readRows(string sql, params (string name, string value)[] parameters)
        {
            var rows = new List<string[]>();
            // This check is what makes every query empty before OpenDatabase.
            if (mConnection == null)
            {
                return rows;
            }

            using (var command = new SQLiteCommand(sql, mConnection))
            {
                foreach (var parameter in parameters)
                {
                    // Every value is bound as a string.
                    command.Parameters.AddWithValue(parameter.name, parameter.value);
                }

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new string[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            // NULL becomes "", so callers cannot tell NULL from an empty string.
                            row[i] = reader.IsDBNull(i) ? "" : reader.GetValue(i).ToString();
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }
    }
}
