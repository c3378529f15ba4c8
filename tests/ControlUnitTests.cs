/*
 * Drives ControlUnitCommsInterface against the stub ControlUnit over a pseudo-terminal. Each test
 * sends telecommands that set the stub's tables, configs, NVM or registers, then reads them back
 * through telemetry, so every expected value follows from the stub's state and arithmetic. A
 * firing run advances only when the stub receives its next frame, so the effects of TriggerStart
 * show on the request after it. Several expectations are numbers traced through the stub's code,
 * such as its synthetic pulse samples and its step count over elapsed time.
 */
using System;
using System.Linq;
using System.Threading;
using SoldaFen;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The unit's telecommands and telemetry, through ControlUnitCommsInterface against its stand-in
    /// </summary>
    public class ControlUnitTests
    {
        readonly ControlUnit unit = new ControlUnit();
        readonly ControlUnitCommsInterface controlUnit = new ControlUnitCommsInterface();

        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with its own stub,
        /// pseudo-terminal and zeroed state, and the interface is pointed at that stub's port
        /// before Open.
        /// </summary>
        public ControlUnitTests()
        {
            unit.Start();
            controlUnit.PortName = unit.PortName;
            controlUnit.Open();
        }

        /// <summary>
        /// A one-entry trigger table with zero delay, looped pulses times over entry 0 only, and a
        /// one-entry switch table. The stub fires every pulse as soon as the next frame arrives, so
        /// Fire(3, 2) leaves two pulses counted on thruster 3 by the following request.
        /// </summary>
        void Fire(UInt32 thruster, UInt16 pulses)
        {
            Assert.True(controlUnit.UploadTriggerTable(0, new UInt32[] { 0 }));
            Assert.True(controlUnit.SetTriggerTableConfig(0, 0, pulses));
            Assert.True(controlUnit.UploadSwitchTable(0, new[] { thruster }));
            Assert.True(controlUnit.SetSwitchTableConfig(0, 0));
            Assert.True(controlUnit.TriggerStart());
        }

        [Fact]
        public void OpensAndClosesThePort()
        {
            Assert.Equal(unit.PortName, controlUnit.PortName);
            Assert.True(controlUnit.IsOpen);
            controlUnit.DiscardInBuffer();
            controlUnit.Close();
            Assert.False(controlUnit.IsOpen);
        }

        [Fact]
        public void ConfigInfoGivesIdentityAndVersions()
        {
            // The stub's NVM starts all zero, so the part-number text it returns is empty, and the
            // test expects that to read as false.
            Assert.False(controlUnit.GetPartNumber(out _));
            // The stub reads part number, serial number and hardware version back from fixed
            // offsets in its config area, so this write is what makes the following reads succeed.
            Assert.True(controlUnit.SetConfigInfo(new byte[] { 1 }, "NT-4-CU", "SN0042", 0x0102, 0));
            Assert.True(controlUnit.GetPartNumber(out string partNumber));
            Assert.True(controlUnit.GetSerialNumber(out string serialNumber));
            Assert.True(controlUnit.GetVersionInfo(out UInt32 hardwareVersion, out _, out _));
            Assert.True(controlUnit.GetDeviceInfo(out byte[] deviceSerial, out _, out _));
            Assert.Equal(("NT-4-CU", "SN0042", 0x0102u), (partNumber, serialNumber, hardwareVersion));
            // The stub's device info begins with a fixed 16-byte serial field.
            Assert.Equal(16, deviceSerial.Length);
        }

        [Fact]
        public void UtcTimeReadsBackWhatWasSet()
        {
            Assert.True(controlUnit.SetUtcTime(1800000000));
            Assert.True(controlUnit.GetUtcTime(out UInt64 utcTime));
            Assert.True(controlUnit.GetRuntime(out UInt32 runtime));
            // The stub adds whole seconds elapsed since the set to the stored time, so one extra
            // second is allowed; runtime counts from the stub's construction and may reach 5
            // seconds.
            Assert.InRange(utcTime, 1800000000u, 1800000001u);
            Assert.InRange(runtime, 0u, 5u);
        }

        [Fact]
        public void OnboardTelemetryConvertsTheUnitsWords()
        {
            // The raw word is written straight into the stub's public array; 819 is exactly 0.2 of
            // 4095, giving 11 V.
            unit.OnboardTlm[3] = 819;
            Assert.True(controlUnit.GetOnboardTlm(out UInt16[] onboardTlm));
            Assert.Equal(11.0, controlUnit.ConvertOnboardTlm(onboardTlm)[3], 6);
        }

        [Fact]
        public void FiringSequenceRunsTheTablesAndStops()
        {
            // The stub only stores the trigger source; firing times come from the trigger table
            // alone.
            Assert.True(controlUnit.SetTriggerSource(1));
            // The first entry is 10,000,000 microseconds, 10 seconds, so no pulse is due before
            // TriggerStop and the status shows pointer 0 with all 3 loops left.
            Assert.True(controlUnit.UploadTriggerTable(0, new UInt32[] { 10000000, 0 }));
            Assert.True(controlUnit.SetTriggerTableConfig(0, 1, 3));
            Assert.True(controlUnit.UploadSwitchTable(0, new UInt32[] { 2, 4 }));
            Assert.True(controlUnit.SetSwitchTableConfig(0, 1));
            Assert.True(controlUnit.TriggerStart());
            Assert.True(controlUnit.GetTriggerStatus(out bool busy, out byte pointer, out UInt16 remainingLoops));
            Assert.Equal((true, (byte)0, (UInt16)3), (busy, pointer, remainingLoops));
            // Trigger and switch status both report the stub's one running flag, so stopping makes
            // switch status read not busy.
            Assert.True(controlUnit.TriggerStop());
            Assert.True(controlUnit.GetSwitchStatus(out busy, out _));
            Assert.False(busy);

            // Overwriting entry 0 with zero leaves both entries at zero delay, so the restart
            // fires 2 entries x 3 loops = 6 pulses at the next request. The trigger pointer stops
            // on entry 1 with no loops left; the switch pointer steps 0,1,0,1,0,1 and wraps back
            // to 0, giving thrusters 2 and 4 three pulses each.
            Assert.True(controlUnit.UploadTriggerTable(0, new UInt32[] { 0 }));
            Assert.True(controlUnit.TriggerStart());
            Assert.True(controlUnit.GetTriggerStatus(out busy, out pointer, out remainingLoops));
            Assert.Equal((false, (byte)1, (UInt16)0), (busy, pointer, remainingLoops));
            Assert.True(controlUnit.GetSwitchStatus(out _, out pointer));
            Assert.True(controlUnit.GetResettableTriggerCounters(out UInt32 total, out UInt16[] counters));
            Assert.Equal((byte)0, pointer);
            Assert.Equal(6u, total);
            Assert.Equal(new UInt16[] { 0, 3, 0, 3 }, counters);
        }

        [Fact]
        public void ResetClearsResettableCountersAndKeepsPersistentOnes()
        {
            Fire(3, 2);
            Assert.True(controlUnit.GetResettableTriggerCounters(out UInt32 total, out UInt16[] counters));
            Assert.Equal(2u, total);
            Assert.Equal(new UInt16[] { 0, 0, 2, 0 }, counters);
            // The stub's restart zeroes the resettable total and counts and empties its FIFOs but
            // leaves the persistent counters.
            Assert.True(controlUnit.Reset());
            Assert.True(controlUnit.GetResettableTriggerCounters(out total, out counters));
            Assert.Equal(0u, total);
            Assert.Equal(new UInt16[4], counters);
            Assert.True(controlUnit.GetPersistentTriggerCounters(out total, out UInt32[] persistentCounters));
            Assert.Equal(2u, total);
            Assert.Equal(new UInt32[] { 0, 0, 2, 0 }, persistentCounters);
        }

        [Fact]
        public void PpuReportsItsSetpointWhileOn()
        {
            Assert.True(controlUnit.SetPpuConfig(1, 1500));
            Assert.True(controlUnit.GetPpuStatus(out byte overCurrent, out UInt16 dcdcVoltage));
            // The stub reports the DC-DC setpoint only while bit 0 of the first PPU config byte is
            // set, and zero otherwise.
            Assert.Equal((0, 1500), (overCurrent, dcdcVoltage));
            Assert.True(controlUnit.SetPpuConfig(0, 1500));
            Assert.True(controlUnit.GetPpuStatus(out _, out dcdcVoltage));
            Assert.Equal(0, dcdcVoltage);
        }

        [Fact]
        public void MeasurementFifosComeBackWholeBeyondOneChunk()
        {
            // With the PPU at 1000 and measurement enabled, each stub pulse queues 4 raw samples
            // falling 1000, 750, 500, 250, with currents a tenth of those, plus one statistics
            // record, so 17 pulses give 68 raw and 17 statistics entries.
            Assert.True(controlUnit.SetPpuConfig(1, 1000));
            Assert.True(controlUnit.SetMeasurementConfig(1, 100, 10, 0));
            Fire(4, 17);
            Assert.True(controlUnit.GetMeasurmentStatus(out bool busy, out UInt16 rawFifoUsed, out UInt16 statsFifoUsed));
            Assert.Equal((false, 68, 17), (busy, rawFifoUsed, statsFifoUsed));
            Assert.True(controlUnit.GetStatsFifo(out byte[] thrusterIndex, out UInt16[] sampleCount, out UInt16[] peakVoltage, out UInt16[] averageVoltage, out UInt16[] peakCurrent, out UInt16[] averageCurrent, 17));
            // For the last pulse: peak 1000, average 2500 / 4 = 625, peak current 100, average 250
            // / 4 = 62 after integer division.
            Assert.Equal((4, 4, 1000, 625, 100, 62), (thrusterIndex[16], sampleCount[16], peakVoltage[16], averageVoltage[16], peakCurrent[16], averageCurrent[16]));
            Assert.True(controlUnit.GetRawDataFifo(out byte[] pulseIndex, out UInt16[] voltage, out UInt16[] current, 68));
            // A raw record's index is the low byte of the resettable total, 17 for the last pulse,
            // whose last sample has voltage 250 and current 25.
            Assert.Equal((17, 250, 25), (pulseIndex[67], voltage[67], current[67]));
            Assert.True(controlUnit.GetMeasurmentStatus(out _, out rawFifoUsed, out statsFifoUsed));
            // Reading every entry empties both queues.
            Assert.Equal((0, 0), (rawFifoUsed, statsFifoUsed));
        }

        [Fact]
        public void ReadsBeyondWhatTheUnitHoldsReturnFalse()
        {
            // A fresh stub's FIFOs are empty, so any count above zero is refused; NVM ends at
            // 0x40000, and 0x3FFFE + 4 runs 2 bytes past it.
            Assert.False(controlUnit.GetRawDataFifo(out _, out _, out _, 1));
            Assert.False(controlUnit.GetStatsFifo(out _, out _, out _, out _, out _, out _, 1));
            Assert.False(controlUnit.GetNvm(0x3FFFE, new byte[4]));
        }

        [Fact]
        public void StepperMovesItsEncoder()
        {
            // The stub takes its step rate from the last two bytes of the stepper config and
            // counts steps in proportion to elapsed seconds, so at 20000 per second the 200 steps
            // finish in about 10 ms; polling allows up to 50 x 20 ms.
            Assert.True(controlUnit.SetStepperConfig(10, 20000));
            Assert.True(controlUnit.SetStepperOperate(1, 2, -200));
            bool busy = true;
            UInt16 stepsCompleted = 0, stepsRemaining = 0;
            for (int i = 0; i < 50 && busy; i++, Thread.Sleep(20))
                Assert.True(controlUnit.GetStepperStatus(out busy, out stepsCompleted, out stepsRemaining));
            Assert.Equal((false, 200, 0), (busy, stepsCompleted, stepsRemaining));
            Assert.True(controlUnit.GetEncoderPositions(out Int16[] positions));
            // Only stepper 2 moves, by the sign of -200, so only encoder 2 changes.
            Assert.Equal(new Int16[] { 0, 0, -200, 0 }, positions);
        }

        [Fact]
        public void FirmwareRegistersReadBackAndTheVersionRegisterIsReported()
        {
            // The stub stores consecutive words 4 addresses apart, so 0x30000000 gets 0x0203 and
            // 0x30000004 gets 7; the third address was never set and reads 0.
            Assert.True(controlUnit.SetFwRegister(0x30000000, new UInt32[] { 0x0203, 7 }));
            var registers = new UInt32[3];
            Assert.True(controlUnit.GetFwRegister(0x30000000, registers));
            Assert.True(controlUnit.GetVersionInfo(out _, out _, out UInt32 firmwareVersion));
            Assert.Equal(new UInt32[] { 0x0203, 7, 0 }, registers);
            // The stub reports the firmware version from the word at 0x30000000, so this write
            // replaces its initial value.
            Assert.Equal(0x0203u, firmwareVersion);
        }

        [Fact]
        public void NvmKeepsBytesThatSlipAndTheTerminalEscape()
        {
            // 0xC0 and 0xDB are the frame END and ESC bytes, and 0xDC and 0xDD are their escaped
            // forms; the stub escapes these on send and unescapes them on receive. The rest are
            // terminal control characters, so the round trip checks that neither layer alters the
            // data.
            byte[] data = { 0xC0, 0xDB, 0xDC, 0xDD, 0x0A, 0x0D, 0x03, 0x11, 0x13, 0x00, 0x7F };
            Assert.True(controlUnit.SetNvm(0x1000, data));
            var readBack = new byte[data.Length];
            Assert.True(controlUnit.GetNvm(0x1000, readBack));
            Assert.Equal(data, readBack);
        }

        [Fact]
        public void BootloaderWritesAPageAndResets()
        {
            byte[] page = Enumerable.Range(0, 128).Select(i => (byte)(i * 3)).ToArray();
            // The stub places bootloader page 2 at 2 x 128 = byte 256, after checking that the
            // frame's bytes sum to zero modulo 256.
            Assert.True(controlUnit.BootloaderSetNvm(2, page));
            var readBack = new byte[128];
            Assert.True(controlUnit.GetNvm(256, readBack));
            Assert.Equal(page, readBack);

            // The stub fires any pending pulse before handling the reset frame and then clears the
            // total, so it reads 0 afterwards.
            Fire(1, 1);
            Assert.True(controlUnit.BootloaderReset());
            Assert.True(controlUnit.GetResettableTriggerCounters(out UInt32 total, out _));
            Assert.Equal(0u, total);
        }
    }
}
