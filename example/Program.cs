/*
 * Opens a control unit on the port named by the first argument, reads its part number, serial
 * number and versions, sets its clock from the host's UTC time and reads it back, then reads its
 * runtime and prints its onboard telemetry after conversion. All output goes through TestLog,
 * which reaches the console through the listener added first, and a call that returns false is
 * reported by name and does not stop the program.
 */
using System;
using SoldaFen;

namespace Example
{
    /// <summary>
    /// The library's example: reads the control unit's identity, time and onboard telemetry
    /// </summary>
    class Program
    {
        // Channel names from the comments of ControlUnitCommsInterface.ConvertOnboardTlm
        static readonly string[] ChannelNames = { "COMV", "3V3V", "5V0A", "P28V", "3V3C", "5V0C", "PC28", "MCUT", "CCUT", "PCUT", "OCT", "PUT-X", "PUT-Y", "SMT", null, null,
                                                  "VBA", "VBB", "PVIN", null, null, "PCOMC", null, null, null, null, null, "CIT", "RIT", null, null, null };

        static void Main(string[] args)
        {
            // With no port argument it prints usage and returns before opening anything.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example PORT");
                return;
            }
            TestLog.Listeners += Console.Write;
            var controlUnit = new ControlUnitCommsInterface();
            controlUnit.PortName = args[0];
            controlUnit.Open();
            TestLog.WriteLine("Control unit on " + controlUnit.PortName);
            // Nests what follows under the port line; the Unindent near the end balances it.
            TestLog.Indent();

            TestLog.WriteLine(controlUnit.GetPartNumber(out string partNumber) ? "Part number: " + partNumber : "GetPartNumber returned false");
            TestLog.WriteLine(controlUnit.GetSerialNumber(out string serialNumber) ? "Serial number: " + serialNumber : "GetSerialNumber returned false");
            if (controlUnit.GetVersionInfo(out UInt32 hardwareVersion, out UInt32 softwareVersion, out UInt32 firmwareVersion))
                TestLog.WriteLine($"Versions: hardware 0x{hardwareVersion:X8}, software 0x{softwareVersion:X8}, firmware 0x{firmwareVersion:X8}");
            else
                TestLog.WriteLine("GetVersionInfo returned false");

            // The host clock is sent as whole seconds since the Unix epoch, so the read-back on
            // the next line shows that value plus any elapsed seconds.
            TestLog.WriteLineIf(!controlUnit.SetUtcTime((UInt64)DateTimeOffset.UtcNow.ToUnixTimeSeconds()), "SetUtcTime returned false");
            TestLog.WriteLine(controlUnit.GetUtcTime(out UInt64 utcTime) ? "UTC time: " + DateTimeOffset.FromUnixTimeSeconds((long)utcTime).ToString("u") : "GetUtcTime returned false");
            TestLog.WriteLine(controlUnit.GetRuntime(out UInt32 runtime) ? $"Runtime: {runtime} s" : "GetRuntime returned false");

            if (controlUnit.GetOnboardTlm(out UInt16[] onboardTlm))
            {
                double[] converted = controlUnit.ConvertOnboardTlm(onboardTlm);
                TestLog.WriteLine("Onboard telemetry:");
                TestLog.Indent();
                // Indexes converted by position in ChannelNames, so the array order must match the
                // order of values that ConvertOnboardTlm returns.
                for (int i = 0; i < ChannelNames.Length; i++)
                    TestLog.WriteLineIf(ChannelNames[i] != null, $"{ChannelNames[i],-6}{converted[i],10:F3}");
                TestLog.Unindent();
            }
            else
                TestLog.WriteLine("GetOnboardTlm returned false");

            TestLog.Unindent();
            controlUnit.Close();
        }
    }
}
