-- The database that the recorder writes and DataViewer reads. Times are local, as yyyyMMddHHmmss.
-- Connection holds a ConnectionStatus member name, DeviceType a MainWindow.DeviceTypes value and
-- EDID the raw EDID as hex digits (empty when there is none).

-- One row per device event.
CREATE TABLE Device (
    DockID TEXT,
    Connection TEXT,
    Name TEXT,
    DeviceType TEXT,
    Description TEXT,
    Port TEXT,
    VID TEXT,
    PID TEXT,
    HubPath TEXT,
    PortNumber TEXT,
    DistinctID TEXT,
    Manufacturer TEXT,
    EDID TEXT,
    Timestamp TEXT,
    RecordTime TEXT,
    BIOSVersion TEXT,
    DriverVersion TEXT,
    Log TEXT,
    Log1 TEXT,
    Log2 TEXT
);

-- One row per system snapshot.
CREATE TABLE System (
    ComputerName TEXT,
    Connection TEXT,
    OSType TEXT,
    BIOSVersion TEXT,
    BIOSNVMVersion TEXT,
    GPUDriverProvider TEXT,
    GPUDescription TEXT,
    GPUDriverVersion TEXT,
    GPUDriverProvider2 TEXT,
    GPUDescription2 TEXT,
    GPUDriverVersion2 TEXT,
    DisplayLinkVersion TEXT,
    Timestamp TEXT
);
