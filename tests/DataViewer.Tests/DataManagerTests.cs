/*
 * Tests DataManager against a fresh SQLite file built for each test. The constructor creates the
 * schema, writes a fixed set of device events and two system snapshots, then points the shared
 * DataManager.Instance at that file. Each test then queries through the public methods and checks
 * ordering, inclusive time bounds, display labels and time formats, EDID decoding, and the lookups
 * that follow a selected event back to its device record. The last test uses a second,
 * never-opened instance to check the empty results.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using DataViewer;
using Xunit;

public class DataManagerTests
{
    // A 27-inch monitor's EDID: DEL A0C4, week 12 of 2018, digital, 60 x 34 cm, named "DELL U2718Q".
    private const string MONITOR_EDID =
        "00FFFFFFFFFFFF0010ACC4A0414C4B4C0C1C0104A53C22783AE2C5A5554E9C25115054210800D1C08180010101010101" +
        "010101010101023A801871382D40582C450056502100001E000000FC0044454C4C205532373138510A20000000FD0038" +
        "4C1E5311000A202020202020000000FF00424A4D56533132333435360A200090";

    /// <summary>
    /// The shared singleton; xUnit builds a new test class object for each test, so the constructor
    /// reopens it on a new file before every test.
    /// </summary>
    private readonly DataManager mDataManager = DataManager.Instance;

    public DataManagerTests()
    {
        // A new GUID name gives each test its own file.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        using (var connection = new SQLiteConnection("Data Source=" + path))
        {
            connection.Open();
            // schema.sql is read from the test output directory.
            execute(connection, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            // Insertion order matters: KB2, MON1 and KB1 share 20260301100000, and the queries
            // keep them in this rowid order.
            device(connection, "Keyboard", "CONNECTED", "USB Keyboard", "20260301095959", "KB1");
            device(connection, "Keyboard", "CONNECTED", "USB Keyboard", "20260301100000", "KB2", "Log", "plugged");
            // The extra column here fills EDID, which GetMonitorDeviceInfoByEDID matches on.
            device(connection, "Monitor", "CONNECTED", "DELL U2718Q", "20260301100000", "MON1", "EDID", MONITOR_EDID);
            device(connection, "Keyboard", "DISCONNECTED", "USB Keyboard", "20260301100000", "KB1");
            device(connection, "NET", "CONNECTED", "Ethernet", "20260301103000", "NET1");
            device(connection, "NET", "DISCONNECTED", "Ethernet", "20260301104500", "NET1");
            device(connection, "Monitor", "DISCONNECTED", "DELL U2718Q", "20260301104500", "MON1", "EDID", MONITOR_EDID);
            device(connection, "Mouse", "CONNECTED", "USB Mouse", "20260301110000", "MS1");
            // Snapshots at 09:00 and 10:30 bracket the times tested in
            // SystemInfoIsTheNewestSnapshotAtOrBeforeTheTime.
            system(connection, "PC-OLD", "20260301090000");
            system(connection, "PC-NEW", "20260301103000");
        }

        mDataManager.OpenDatabase(path);
    }

    private static void execute(SQLiteConnection connection, string sql, params (string name, string value)[] parameters)
    {
        using (var command = new SQLiteCommand(sql, connection))
        {
            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.name, parameter.value);
            }
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A device event on hub path "HUB" port 1, the description "Desc " + distinctId; one more
    /// column may be given.
    /// </summary>
    private static void device(SQLiteConnection connection, string type, string status, string name, string time, string distinctId, string column = "Log2", string value = null)
    {
        // RecordTime is set equal to Timestamp, and HubPath and PortNumber are fixed, so every
        // event sits on HUB port 1; the extra column name is spliced into the SQL text.
        execute(connection, "INSERT INTO Device (DeviceType, Connection, Name, Timestamp, RecordTime, DistinctID, HubPath, PortNumber, Description, " + column +
            ") VALUES (@type, @status, @name, @time, @time, @id, 'HUB', '1', 'Desc ' || @id, @value)",
            ("@type", type), ("@status", status), ("@name", name), ("@time", time), ("@id", distinctId), ("@value", value));
    }

    private static void system(SQLiteConnection connection, string computerName, string time)
    {
        execute(connection, "INSERT INTO System (ComputerName, OSType, Timestamp) VALUES (@name, 'Windows 11', @time)", ("@name", computerName), ("@time", time));
    }

    private static string field(List<DeviceInfo> record, string name)
    {
        // Single throws, and so fails the test, when the label is missing or appears more than
        // once.
        return record.Single(d => d.Field == name).Description;
    }

    [Fact]
    public void EventLogHoldsTheHourBeforeTheNewestEventInOrder()
    {
        // The Mouse event at 11:00 is the newest.
        string end = mDataManager.GetLatestDeviceTimestamp();
        Assert.Equal("20260301110000", end);

        // Starting from 10:00 leaves out the KB1 event at 09:59:59, which leaves seven events.
        var log = mDataManager.GetRecordListByTime("20260301100000", end);

        Assert.Equal(new[] { "Keyboard", "Monitor", "Keyboard", "NET", "NET", "Monitor", "Mouse" }, log.Select(r => r[0].Description));
        var plugged = log[0];
        Assert.Equal(14, plugged.Count);
        // The empty strings come from NULL columns, and both time columns take the two-line form.
        Assert.Equal(new[] { "Keyboard", "CONNECTED", "", "USB Keyboard", "2026/03/01\n10:00:00", "2026/03/01\n10:00:00", "plugged", "", "", "", "", "HUB", "1", "Desc KB2" },
            plugged.Select(d => d.Description));
    }

    [Fact]
    public void DeviceTreeReplaysTheTypesEventsUpToTheTimeInWrittenOrder()
    {
        // All three keyboard events up to 10:00, including the one a second earlier, in written
        // order.
        var keyboards = mDataManager.GetDeviceInfoListByTime("Keyboard", "20260301100000");

        Assert.Equal(new[] { "KB1", "KB2", "KB1" }, keyboards.Select(r => field(r, "Distinct ID")));
        Assert.Equal(new[] { "CONNECTED", "CONNECTED", "DISCONNECTED" }, keyboards.Select(r => field(r, "Connection Status")));
        Assert.Equal(new[] { "Dock ID", "Connection Status", "Name", "Device Type", "Description", "Port", "Vendor ID", "Product ID",
            "Hub Path", "Port Number", "Distinct ID", "Manufacturer", "EDID", "Timestamp" }, keyboards[2].Select(d => d.Field));
        Assert.Equal("2026/03/01 10:00:00", field(keyboards[2], "Timestamp"));
        // One second before the first keyboard event, nothing is found.
        Assert.Empty(mDataManager.GetDeviceInfoListByTime("Keyboard", "20260301095958"));
    }

    [Fact]
    public void SystemInfoIsTheNewestSnapshotAtOrBeforeTheTime()
    {
        // One second before the 10:30 snapshot, the 09:00 one is the newest.
        Assert.Equal("20260301090000", mDataManager.GetLatestSystemTimestamp("20260301102959"));
        Assert.Equal("20260301103000", mDataManager.GetLatestSystemTimestamp(""));
        // Before any snapshot, the empty result is "".
        Assert.Equal("", mDataManager.GetLatestSystemTimestamp("20260301085959"));

        var system = mDataManager.GetSystemInfoByTime("20260301103000");
        // One entry per SYSTEM_COLUMNS column.
        Assert.Equal(13, system.Count);
        Assert.Equal(("Computer Name", "PC-NEW"), (system[0].Field, system[0].Description));
        Assert.Equal(("OS Type", "Windows 11"), (system[2].Field, system[2].Description));
        Assert.Equal(("Timestamp", "2026/03/01 10:30:00"), (system[12].Field, system[12].Description));
        // An empty time matches no Timestamp exactly.
        Assert.Empty(mDataManager.GetSystemInfoByTime(""));
    }

    [Fact]
    public void MonitorRecordIsFoundByItsEdidAndTheEdidIsDecoded()
    {
        // One second before the 10:45 disconnect event, the connect event is the newest match.
        var monitor = mDataManager.GetMonitorDeviceInfoByEDID("20260301104459", MONITOR_EDID);
        Assert.Equal(("MON1", "CONNECTED"), (field(monitor, "Distinct ID"), field(monitor, "Connection Status")));
        Assert.Equal("DISCONNECTED", field(mDataManager.GetMonitorDeviceInfoByEDID("20260301110000", MONITOR_EDID), "Connection Status"));
        // Before the monitor's first event at 10:00 there is no match.
        Assert.Empty(mDataManager.GetMonitorDeviceInfoByEDID("20260301095959", MONITOR_EDID));

        // The time argument plays no part in decoding.
        var decoded = mDataManager.GetSpecifiedMonitorInfo("20260301110000", MONITOR_EDID);
        Assert.Equal(new[]
        {
            ("Manufacturer ID", "DEL"), ("Product ID", "A0C4"), ("Serial Number", "1280003137"),
            ("Week of Manufacture", "12"), ("Year of Manufacture", "2018"), ("EDID Version", "1.4"),
            ("Video Input Definition", "Digital"), ("Display Size and Aspect Ratio", "60 x 34 cm, 1.76:1"),
            ("Display Gamma", "2.20"),
            ("Supported Video Modes", "640x480@60Hz, 800x600@60Hz, 1024x768@60Hz, 1920x1080@60Hz, 1280x1024@60Hz"),
            ("Monitor Name", "DELL U2718Q"),
        }, decoded.Select(d => (d.Field, d.Description)));
        Assert.Empty(mDataManager.GetSpecifiedMonitorInfo("20260301110000", ""));
        // 254 hex digits fall short of the 256 needed, so nothing is decoded.
        Assert.Empty(mDataManager.GetSpecifiedMonitorInfo("20260301110000", MONITOR_EDID.Substring(0, 254)));
    }

    [Fact]
    public void SelectedEventLooksUpItsOwnDeviceRecord()
    {
        // As LogDiary_SelectionChanged reads the row that updateLogDiary makes of each record.
        foreach (var record in mDataManager.GetRecordListByTime("20260301103000", "20260301110000"))
        {
            // Turns the displayed 2026/03/01, newline, 10:30:00 back into 20260301103000 by
            // dropping the separators.
            string time = record[4].Description.Replace("\n", "").Replace("/", "").Replace(":", "");
            // Joining and then splitting on a space gives back the type and the status; this
            // relies on neither of them containing a space.
            string[] deviceConnection = (record[0].Description + " " + record[1].Description).Split(' ');
            // Indices 11, 12, 3 and 13 are HubPath, PortNumber, Name and Description in
            // RECORD_COLUMNS.
            var found = deviceConnection[0] == "NET"
                ? mDataManager.GetSpecifiedEthernetInfoByConnection(time, record[11].Description, record[12].Description, deviceConnection[1])
                : mDataManager.GetSpecifiedTypeDeviceInfoByPortNumber(time, record[11].Description, record[12].Description, deviceConnection[0],
                    record[3].Description, record[13].Description, deviceConnection[1]);

            // The found record must be the event itself, with the same description, status and
            // time.
            Assert.Equal(record[13].Description, field(found, "Description"));
            Assert.Equal(record[1].Description, field(found, "Connection Status"));
            Assert.Equal(record[4].Description.Replace("\n", " "), field(found, "Timestamp"));
        }

        // No event was written on port 2, so nothing matches.
        Assert.Empty(mDataManager.GetSpecifiedEthernetInfoByConnection("20260301110000", "HUB", "2", "CONNECTED"));
    }

    [Fact]
    public void EveryQueryIsEmptyBeforeADatabaseIsOpen()
    {
        // Created through the private constructor, because this class's constructor has already
        // opened Instance.
        var closed = (DataManager)Activator.CreateInstance(typeof(DataManager), nonPublic: true);

        Assert.False(closed.IsDatabaseOpen());
        Assert.Empty(closed.GetRecordListByTime("", ""));
        Assert.Equal("", closed.GetLatestDeviceTimestamp());
        Assert.Equal("", closed.GetLatestSystemTimestamp(""));
        Assert.Empty(closed.GetDeviceInfoListByTime("Keyboard", "20260301110000"));
    }
}
