/*
 * Runs the Wemo driver from a console. It hooks the driver's callbacks to print added and updated
 * devices and errors, then links the driver. It then reads one command per line until input ends
 * or quit is typed, disposing the driver either way. Devices are named by their 1-based position
 * in the driver's Devices list when the line is read.
 */
using System;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Device.Wemo;

namespace SOLNOTEC.Example
{
    /// <summary>
    /// The control program's part: creates the driver, prints what it reports, and forwards typed
    /// commands. Arguments: the event port, then the known addresses.
    /// </summary>
    public static class Program
    {
        private const string cCommands = "commands: list, toggle N, level N P, search, refresh, quit";

        public static void Main(string[] args)
        {
            var wemo = new SOLNOTECWemo();

            // The number is looked up by ID on each call, so it follows the device's current
            // position; a device missing from the list shows as 0, since FindIndex gives -1.
            Func<SOLNOTECBaseDevice, string> show = device => $"{wemo.Devices.FindIndex(other => other.ID == device.ID) + 1} {device.Name} ({device.Model}): {device}";

            wemo.onAdd       = device => Console.WriteLine("added " + show(device));
            wemo.onUpdate    = device => Console.WriteLine("update " + show(device));
            wemo.onError     = text => Console.WriteLine("error " + text);
            wemo.onInvalidIP = () => Console.WriteLine("invalid address ignored");

            // A first argument that is not a number throws here. The later arguments become the
            // known addresses, so with no arguments the default event port and no addresses are
            // used.
            wemo.Link(args.Length > 0 ? int.Parse(args[0]) : SOLNOTECWemo.cEventPort, args.Skip(1));
            Console.WriteLine(cCommands);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var devices = wemo.Devices;
                // A missing, non-numeric or out-of-range number leaves device null; toggle or
                // level then falls to default and prints the usage.
                var device = words.Length > 1 && int.TryParse(words[1], out var number) && number >= 1 && number <= devices.Count ? devices[number - 1] : null;

                switch (words.FirstOrDefault())
                {
                    case "list":
                        foreach (var each in devices) Console.WriteLine(show(each));
                        break;
                    case "toggle" when device is WemoOutlet outlet:
                        outlet.setToggle();
                        break;
                    case "toggle" when device is WemoLight light:
                        light.setToggle();
                        break;
                    case "level" when device is WemoLight light && words.Length > 2 && double.TryParse(words[2], out var percent):
                        light.I = percent / 100;
                        light.setI();
                        break;
                    case "search":
                        wemo.search();
                        break;
                    case "refresh":
                        wemo.refresh();
                        break;
                    case "quit":
                        wemo.Dispose();
                        return;
                    // An empty or all-space line has no words, so FirstOrDefault gives null and
                    // nothing is printed.
                    case null:
                        break;
                    default:
                        Console.WriteLine(cCommands);
                        break;
                }
            }

            wemo.Dispose();
        }
    }
}
