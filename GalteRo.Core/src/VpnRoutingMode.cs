/*
 * Lists the two VPN routing modes, Smart and Full.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalteRo.Core;

public enum VpnRoutingMode
{
    Smart,
    Full
}
