/*
 * Stand-in for the heating and cooling controller, run by hand:
 *   dotnet run --project stubs/LennoxController -- PORT [DATAFILE]
 * The data file holds a JSON array of data objects, queued at start; each line typed on standard
 * input is one more data object, pushed to the hub at its next poll.
 */
using System;
using System.IO;
using System.Threading;
using LennoxController;
using Newtonsoft.Json.Linq;

var stub = new LennoxControllerStub(int.Parse(args[0])) { onConsole = Console.WriteLine };
if (args.Length > 1)
{
    foreach (JObject data in JArray.Parse(File.ReadAllText(args[1]))) stub.Queue(data);
}
stub.Start();
Console.WriteLine($"Controller stand-in on http://127.0.0.1:{args[0]}/");
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim() == String.Empty) continue;
    try { stub.Queue(JObject.Parse(line)); }
    catch (Exception ex) { Console.WriteLine("not a JSON object: " + ex.Message); }
}
Thread.Sleep(Timeout.Infinite);
