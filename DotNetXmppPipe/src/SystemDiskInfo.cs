/*
 * Holds a list of disk descriptions and renders it as XML. The outer SystemDiskInfo element has
 * one DiskInfo child per disk, and each child is built by that disk's own ToXML, in list order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DotNetXmppPipe
{
    public class SystemDiskInfo
    {
        public List<DiskDevice> Disks { get; set; } = new List<DiskDevice>();

        public class DiskDevice
        {
            public string DriveLetter { get; set; }
            public ulong TotalSpaceMB { get; set; }
            public ulong FreeSpaceMB { get; set; }
            public string FileSystem { get; set; }
            public string DriveType { get; set; }

            /// <summary>
            /// A null string property produces an empty child element, not a missing one. The ulong
            /// sizes are written as plain integers.
            /// </summary>
            public XElement ToXML()
            {
                return new XElement("DiskInfo",
                    new XElement("DriveLetter", DriveLetter),
                    new XElement("TotalSpaceMB", TotalSpaceMB),
                    new XElement("FreeSpaceMB", FreeSpaceMB),
                    new XElement("FileSystem", FileSystem),
                    new XElement("DriveType", DriveType)
                );
            }
        }

        public XElement ToXML()
        {
            // An empty Disks list yields a SystemDiskInfo element with no children.
            return new XElement("SystemDiskInfo",
                Disks.Select(disk => disk.ToXML())
            );
        }
    }
}
