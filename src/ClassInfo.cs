/*
 * Defines two property-only classes, each pairing a Field string with a Description string.
 */
using System.Windows;
using System.Data.SQLite;
using Path = System.IO.Path;
using File = System.IO.File;
using System.IO;

namespace DataViewer
{
    public class DeviceInfo
    {
        public string Field { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Has the same two properties as DeviceInfo but is a separate type.
    /// </summary>
    public class SystemInfo
    {
        public string Field { get; set; }
        public string Description { get; set; }
    }
}
