/*
 * Holds a list of process records and renders them as one XML element. Each record becomes a
 * Process child carrying its PID, name, CPU usage and memory usage.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DotNetXmppPipe
{
    public class SystemProcessInfo
    {
        public List<ProcessInfo> Processes { get; set; } = new List<ProcessInfo>();

        public class ProcessInfo
        {
            public int PID { get; set; }
            public string Name { get; set; }
            public double CpuUsage { get; set; }
            public long MemoryUsage { get; set; }
            public double AltCpuUsage { get; set; }
        }

        public XElement ToXML()
        {
            // Each process is turned into XML here, in list order, rather than by a method on
            // ProcessInfo. The double values are written through XmlConvert, so the output does
            // not depend on the current culture.
            return new XElement("SystemProcessInfo",
                Processes.Select(proc =>
                    new XElement("Process",
                        new XElement("PID", proc.PID),
                        new XElement("Name", proc.Name),
                        new XElement("CpuUsage", proc.CpuUsage),
                        new XElement("MemoryUsage", proc.MemoryUsage)
                    )
                )
            );
        }
    }
}
