// The stand-in Wemo unit as a console program: see WemoUnit.cs.
using System;
using System.Threading;

namespace WemoUnitStub
{
    public static class Program
    {
        /// <summary>
        /// Arguments: address port kind serial name. Typed lines: press, quit.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: WemoUnit address port kind serial name   (kind: Socket, Insight, OutdoorPlug, Lightswitch, Dimmer, Dimmer_V2)");
                return 2;
            }

            using (var unit = new WemoUnit(args[0], int.Parse(args[1]), args[2], args[3], string.Join(" ", args, 4, args.Length - 4)))
            {
                unit.Start();
                Console.WriteLine($"{unit.UDN} \"{unit.Name}\" at http://{unit.Address}:{unit.Port}/setup.xml; type press or quit");

                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    if (line.Trim() == "press")
                    {
                        unit.Press();
                        Console.WriteLine("pressed: BinaryState " + unit.BinaryState);
                    }
                }

                // With no input left, as when started in the background, it serves until killed.
                if (line == null)
                    Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }
    }
}
