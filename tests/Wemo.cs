/*
 * Gives each test a SOLNOTECWemo driver hooked the way a control program hooks it, with every
 * callback feeding a thread-safe queue or counter, plus the WemoUnit instances the test started.
 * The constructor sets SSDP_ADDRESS and wires the callbacks, so both are in place before a test
 * calls Link. Unit starts a unit and records it, Device finds one driver device by name, and Until
 * polls a condition. Dispose stops the driver first and then each recorded unit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Device.Wemo;
using WemoUnitStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// A driver as a control program hooks it, with what it reported, and the stand-in units of
    /// one test. SSDP searches go to the first unit's address.
    /// </summary>
    internal sealed class Wemo : IDisposable
    {
        public readonly SOLNOTECWemo Driver = new SOLNOTECWemo { discoverySeconds = 1 };
        public readonly ConcurrentQueue<SOLNOTECBaseDevice> Added = new ConcurrentQueue<SOLNOTECBaseDevice>();
        public readonly ConcurrentQueue<string> Updates = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();
        public readonly List<WemoUnit> Units = new List<WemoUnit>();
        /// <summary>
        /// Raised through Interlocked.Increment, so the count stays exact if the callback runs on
        /// another thread.
        /// </summary>
        public int InvalidIPs;

        public Wemo(string ssdp)
        {
            Environment.SetEnvironmentVariable("SSDP_ADDRESS", ssdp + ":1900");
            Driver.onAdd = device => Added.Enqueue(device);
            Driver.onUpdate = device => Updates.Enqueue(device.Name + ": " + device);
            Driver.onError = text => Errors.Enqueue(text);
            Driver.onInvalidIP = () => Interlocked.Increment(ref InvalidIPs);
        }

        public WemoUnit Unit(string address, int port, string kind, string serial, string name = null, bool ssdp = true)
        {
            // With no name given, a unit is named from its kind and serial: kind Socket with
            // serial 111 gives "Socket 111".
            var unit = new WemoUnit(address, port, kind, serial, name ?? kind + " " + serial, ssdp);
            unit.Start();
            Units.Add(unit);
            return unit;
        }

        public T Device<T>(string name) where T : SOLNOTECBaseDevice
        {
            // Single throws unless exactly one device has the name, so a missing or duplicated
            // device fails the test at this call.
            return (T)Driver.Devices.Single(device => device.Name == name);
        }

        /// <summary>
        /// Waits for the condition, ten seconds at most.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            // Gives false after ten seconds instead of throwing, so callers wrap it in
            // Assert.True. The condition is checked every 20 ms.
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(10)) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            Driver.Dispose();
            foreach (var unit in Units) unit.Dispose();
        }
    }
}
