/*
 * Plays the host program's part for SOLNOTECLennox:
 *   dotnet run --project examples/LennoxHost -- HOST PORT [--trace]
 * Prints what the hub reports, links it, then reads commands until quit:
 *   away on|off                  the hub's setAway
 *   <zoneId> mode|fan|smart <name>, <zoneId> heat|cool|auto <temperature>, <zoneId> sync
 *   list <mode>                  setMode on the interlocked list, then its Current
 */
using System;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;

bool trace = args.Contains("--trace");
var lennox = new SOLNOTECLennox
{
    onAdd = zone => Console.WriteLine("add: " + zone),
    onUpdate = zone => Console.WriteLine("update: " + zone),
    onError = error => Console.WriteLine("error: " + error),
    onInvalidIP = () => Console.WriteLine("invalid host")
};
if (trace) lennox.setConsole(Console.WriteLine);
var list = new CPLLCSDKDeviceListInterlock(new HostOwner(), new SOLNOTECListButtonsDevice { Name = "Modes" }, "mode");
if (trace) list.onConsole = Console.WriteLine;

lennox.Link(args[0], int.Parse(args[1]));
string line;
while (((line = Console.ReadLine()) != null) && (line.Trim() != "quit"))
{
    string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length < 2) continue;
    string rest = (words.Length > 2) ? words[2] : String.Empty;
    if (words[0] == "away") lennox.setAway(words[1] == "on");
    else if (words[0] == "list")
    {
        list.setMode(words[1]);
        Console.WriteLine("list: " + list.Current);
    }
    else
    {
        LennoxZone zone = lennox.Zones.FirstOrDefault(z => z.zoneId.ToString() == words[0]);
        if (zone == null) Console.WriteLine("no zone " + words[0]);
        else switch (words[1])
        {
            case "mode": zone.sendModeCommand(rest); break;
            case "fan": zone.sendFanCommand(rest); break;
            case "smart": zone.sendSmartCommand(rest); break;
            case "heat": zone.setHeatTemp(double.Parse(rest, CultureInfo.InvariantCulture)); break;
            case "cool": zone.setCoolTemp(double.Parse(rest, CultureInfo.InvariantCulture)); break;
            case "auto": zone.setAutoTemp(double.Parse(rest, CultureInfo.InvariantCulture)); break;
            case "sync": zone.sync(); break;
            default: Console.WriteLine("unknown command " + words[1]); break;
        }
    }
}
lennox.Dispose();

/// <summary>The host's owner of the list device.</summary>
class HostOwner : ICPLLCOwner
{
}
