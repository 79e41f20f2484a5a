/*
 * Wraps a list of network cards and renders them as children of a NetworkInfo XML element, with
 * each card producing its own element.
 */
using System.Collections.Generic;
using System.Linq;
using static DotNetXmppPipe.SystemMetrics;

namespace DotNetXmppPipe
{
    public class NetworkInfo
    {
        public List<NetworkCard> NetworkCards { get; set; } = new List<NetworkCard>();

        public System.Xml.Linq.XElement ToXML()
        {
            return new System.Xml.Linq.XElement("NetworkInfo",
                NetworkCards.Select(nc => nc.ToXML())
            );
        }
    }
}
