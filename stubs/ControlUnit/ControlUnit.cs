// Stand-in for the nanothruster control unit, not its firmware: it serves the requests of
// SoldaFen.ControlUnitCommsInterface on a pseudo-terminal, keeps the state that telecommands
// set and answers telemetry from it, so that the library runs on machines without the device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SoldaFen;

namespace Stubs
{
    public class ControlUnit
    {
        [DllImport("libc")] static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);
        [DllImport("libc")] static extern IntPtr ttyname(int fd);
        [DllImport("libc")] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] static extern nint write(int fd, ref byte buffer, nint count);

        const byte END = 0xC0, ESC = 0xDB, ESC_END = 0xDC, ESC_ESC = 0xDD;
        const int NvmSize = 256 * 1024, ConfigInfo = 0x3F200, SamplesPerPulse = 4;
        const UInt32 VersionRegister = 0x30000000, FirmwareVersion = 0x00010002, SoftwareVersion = 0x00010000;
        static readonly byte[] DeviceInfo = Encoding.ASCII.GetBytes("STAND-IN SERIAL\0STUB\x01\0"); // serial 16, user code 4, design version 2

        public static void Main(string[] args)
        {
            var unit = new ControlUnit();
            unit.Start();
            Console.WriteLine(unit.PortName);
            if (args.Length > 0)
            {
                File.Delete(args[0]);
                File.CreateSymbolicLink(args[0], unit.PortName);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        int master, slave;
        public string PortName { get; private set; }

        // Raw ADC words of GetOnboardTlm: one nominal reading per channel (2.5 V, 3.3 V, 5 V, 28 V, 25 degC, ...)
        public readonly UInt16[] OnboardTlm = { 2048, 1733, 952, 2085, 100, 100, 50, 2048, 2048, 2048, 3723, 3723, 3723, 3723, 0, 0,
                                                2048, 2048, 2625, 0, 0, 100, 0, 0, 0, 0, 0, 2048, 2048, 0, 0, 0 };

        readonly UInt16[] crcTable = HashFunction.GenerateCrc16LookupTable(0x8408, false);
        readonly byte[] nvm = new byte[NvmSize];
        readonly Dictionary<UInt32, UInt32> registers = new Dictionary<UInt32, UInt32> { [VersionRegister] = FirmwareVersion };
        DateTime now, started = DateTime.UtcNow, utcSetAt = DateTime.UtcNow;
        UInt64 utcSet;

        byte[] triggerSource = new byte[2], ppuConfig = new byte[3], measurementConfig = new byte[5], stepperConfig = new byte[3];
        readonly UInt32[] triggerTable = new UInt32[256], switchTable = new UInt32[256];
        byte triggerStart, triggerStop, triggerPointer, switchStart, switchStop, switchPointer;
        UInt16 loops, remainingLoops;
        bool running;
        DateTime nextTrigger;

        UInt32 resettableTotal, persistentTotal;
        readonly UInt16[] resettableCounts = new UInt16[4];
        readonly UInt32[] persistentCounts = new UInt32[4];
        readonly Queue<byte[]> rawFifo = new Queue<byte[]>(), statsFifo = new Queue<byte[]>();

        readonly Int16[] encoderPositions = new Int16[4];
        int stepper, stepsDone, stepsTotal, stepDirection, stepSpeed;
        DateTime stepperStarted;

        public void Start()
        {
            if (openpty(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new IOException("openpty failed");
            PortName = Marshal.PtrToStringAnsi(ttyname(slave));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            var frame = new List<byte>();
            var buffer = new byte[4096];
            bool escaped = false;
            while (true)
            {
                int length = (int)read(master, buffer, buffer.Length);
                for (int i = 0; i < length; i++)
                {
                    byte received = buffer[i];
                    if (received == END)
                    {
                        byte[] reply = frame.Count > 0 ? Answer(frame.ToArray()) : null;
                        frame.Clear();
                        if (reply != null)
                            Send(reply);
                    }
                    else if (escaped)
                        frame.Add(received == ESC_END ? END : received == ESC_ESC ? ESC : received);
                    else if (received != ESC)
                        frame.Add(received);
                    escaped = received == ESC;
                }
            }
        }

        void Send(byte[] reply)
        {
            var encoded = new List<byte>();
            foreach (byte b in reply)
                encoded.AddRange(b == END ? new[] { ESC, ESC_END } : b == ESC ? new[] { ESC, ESC_ESC } : new[] { b });
            encoded.Add(END);
            byte[] bytes = encoded.ToArray();
            for (int sent = 0; sent < bytes.Length;)
                sent += (int)Math.Max(0, write(master, ref bytes[sent], bytes.Length - sent));
        }

        UInt16 Crc(byte[] data, int length)
        {
            return HashFunction.CalculateCrc16(data, 0, length, crcTable, false, 0xFFFF);
        }

        // The reply to one frame, or null where the unit gives none
        byte[] Answer(byte[] frame)
        {
            now = DateTime.UtcNow;
            Advance();
            if (frame[0] == 0x02)
                return new[] { BootloaderWrite(frame) ? (byte)0x06 : (byte)0x15 }; // ACK, NAK
            if (frame.Length == 2 && frame[0] == 0x01 && frame[1] == 0xFF)
            {
                Restart(); // BootloaderReset
                return null;
            }
            if (frame.Length < 6 || frame[0] != 0x01 || frame[1] != 0x00 || BitConverter.ToUInt16(frame, frame.Length - 2) != Crc(frame, frame.Length - 2))
                return null;

            int length = frame.Length - 6;
            var data = new BinaryReader(new MemoryStream(frame, 4, length));
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            writer.Write(new byte[] { 0x00, 0x01, (byte)(0xA0 | frame[2]), frame[3] }); // 0xA5 telecommand, 0xA4 telemetry
            if (!(frame[2] == 0x05 ? Telecommand(frame[3], data, length) : frame[2] == 0x04 && Telemetry(frame[3], data, length, writer)))
                return null;
            writer.Write(Crc(reply.ToArray(), (int)reply.Length));
            return reply.ToArray();
        }

        bool BootloaderWrite(byte[] frame)
        {
            if (frame.Length < 4 || frame.Sum(b => (int)b) % 256 != 0)
                return false;
            int address = BitConverter.ToUInt16(frame, 1) * 128, count = frame.Length - 4;
            if (address + count > NvmSize)
                return false;
            Array.Copy(frame, 3, nvm, address, count);
            return true;
        }

        bool Telecommand(byte address, BinaryReader data, int length)
        {
            switch (address)
            {
                case 0x00 when length == 0: Restart(); return true;
                case 0x01 when length == 8: utcSet = data.ReadUInt64(); utcSetAt = now; return true;
                case 0x02 when length == 2: triggerSource = data.ReadBytes(2); return true;
                case 0x03: return Upload(triggerTable, data, length);
                case 0x04 when length == 4: triggerStart = data.ReadByte(); triggerStop = data.ReadByte(); loops = data.ReadUInt16(); return true;
                case 0x05: return Upload(switchTable, data, length);
                case 0x06 when length == 2: switchStart = switchPointer = data.ReadByte(); switchStop = data.ReadByte(); return true;
                case 0x07 when length == 0:
                    running = loops > 0;
                    triggerPointer = triggerStart;
                    switchPointer = switchStart;
                    remainingLoops = loops;
                    nextTrigger = now.AddTicks(triggerTable[triggerStart] * 10); // words are microseconds
                    return true;
                case 0x08 when length == 0: running = false; return true;
                case 0x09 when length == 3: ppuConfig = data.ReadBytes(3); return true;
                case 0x0A when length == 5: measurementConfig = data.ReadBytes(5); return true;
                case 0x0B when length == 3: stepperConfig = data.ReadBytes(3); return true;
                case 0x0C when length == 4:
                    data.ReadByte(); // control bits
                    byte select = data.ReadByte();
                    if (select > 3)
                        return false;
                    Int16 steps = data.ReadInt16();
                    stepper = select;
                    stepsDone = 0;
                    stepsTotal = Math.Abs(steps);
                    stepDirection = Math.Sign(steps);
                    stepSpeed = BitConverter.ToUInt16(stepperConfig, 1);
                    stepperStarted = now;
                    return true;
                case 0x70 when length >= 8 && length % 4 == 0:
                    UInt32 register = data.ReadUInt32();
                    for (int i = 4; i < length; i += 4, register += 4)
                        registers[register] = data.ReadUInt32();
                    return true;
                case 0x71 when length >= 4:
                    UInt32 nvmAddress = data.ReadUInt32();
                    if (nvmAddress + (length - 4) > NvmSize)
                        return false;
                    data.ReadBytes(length - 4).CopyTo(nvm, nvmAddress);
                    return true;
            }
            return false;
        }

        bool Upload(UInt32[] table, BinaryReader data, int length)
        {
            if (length < 6 || (length - 2) % 4 != 0)
                return false;
            int entry = data.ReadUInt16(), count = (length - 2) / 4;
            if (entry + count > table.Length)
                return false;
            for (int i = 0; i < count; i++)
                table[entry + i] = data.ReadUInt32();
            return true;
        }

        bool Telemetry(byte address, BinaryReader data, int length, BinaryWriter reply)
        {
            if (length != (address == 0x91 || address == 0x92 ? 2 : address >= 0xF0 ? 6 : 0))
                return false;
            switch (address)
            {
                case 0x80: reply.Write(Text(ConfigInfo + 4)); return true;
                case 0x81: reply.Write(Text(ConfigInfo + 36)); return true;
                case 0x82:
                    reply.Write(BitConverter.ToUInt32(nvm, ConfigInfo + 68));
                    reply.Write(SoftwareVersion);
                    reply.Write(registers.GetValueOrDefault(VersionRegister));
                    return true;
                case 0x83: reply.Write(DeviceInfo); return true;
                case 0x84: reply.Write(SecondsSince(started)); return true;
                case 0x85: reply.Write(utcSet + SecondsSince(utcSetAt)); return true;
                case 0x86: foreach (var word in OnboardTlm) reply.Write(word); return true;
                case 0x87: reply.Write(running); reply.Write(triggerPointer); reply.Write(remainingLoops); return true;
                case 0x88: reply.Write(running); reply.Write(switchPointer); return true;
                case 0x89:
                    reply.Write((byte)0); // over-current
                    reply.Write((ppuConfig[0] & 1) != 0 ? BitConverter.ToUInt16(ppuConfig, 1) : (UInt16)0);
                    return true;
                case 0x90:
                    reply.Write(running && (measurementConfig[0] & 1) != 0);
                    reply.Write((UInt16)rawFifo.Count);
                    reply.Write((UInt16)statsFifo.Count);
                    return true;
                case 0x91: return Dequeue(rawFifo, data.ReadUInt16(), reply);
                case 0x92: return Dequeue(statsFifo, data.ReadUInt16(), reply);
                case 0x93: reply.Write(resettableTotal); foreach (var counter in resettableCounts) reply.Write(counter); return true;
                case 0x94: reply.Write(persistentTotal); foreach (var counter in persistentCounts) reply.Write(counter); return true;
                case 0x95:
                    reply.Write(stepsDone < stepsTotal);
                    reply.Write((UInt16)stepsDone);
                    reply.Write((UInt16)(stepsTotal - stepsDone));
                    return true;
                case 0x96: foreach (var position in encoderPositions) reply.Write(position); return true;
                case 0xF0:
                    UInt32 register = data.ReadUInt32();
                    for (int i = data.ReadUInt16(); i > 0; i--, register += 4)
                        reply.Write(registers.GetValueOrDefault(register));
                    return true;
                case 0xF1:
                    UInt32 nvmAddress = data.ReadUInt32();
                    int count = data.ReadUInt16();
                    if (nvmAddress + count > NvmSize)
                        return false;
                    reply.Write(nvm, (int)nvmAddress, count);
                    return true;
            }
            return false;
        }

        byte[] Text(int address)
        {
            return nvm.Skip(address).Take(32).TakeWhile(b => b != 0).ToArray();
        }

        UInt32 SecondsSince(DateTime time)
        {
            return (UInt32)(now - time).TotalSeconds;
        }

        bool Dequeue(Queue<byte[]> fifo, int count, BinaryWriter reply)
        {
            if (count > fifo.Count)
                return false;
            for (int i = 0; i < count; i++)
                reply.Write(fifo.Dequeue());
            return true;
        }

        // Works the firing run and the stepper move out up to now
        void Advance()
        {
            while (running && nextTrigger <= now)
            {
                Fire();
                if (triggerPointer != triggerStop)
                    triggerPointer++;
                else if (--remainingLoops > 0)
                    triggerPointer = triggerStart;
                else
                    running = false;
                nextTrigger = nextTrigger.AddTicks(triggerTable[triggerPointer] * 10);
            }
            if (stepsDone < stepsTotal)
            {
                int done = (int)Math.Min(stepsTotal, (now - stepperStarted).TotalSeconds * stepSpeed);
                encoderPositions[stepper] += (Int16)(stepDirection * (done - stepsDone));
                stepsDone = done;
            }
        }

        void Fire()
        {
            UInt32 thruster = switchTable[switchPointer];
            switchPointer = switchPointer != switchStop ? (byte)(switchPointer + 1) : switchStart;
            resettableTotal++;
            persistentTotal++;
            if (thruster >= 1 && thruster <= 4)
            {
                resettableCounts[thruster - 1]++;
                persistentCounts[thruster - 1]++;
            }
            if ((measurementConfig[0] & 1) == 0)
                return;

            // The ignition discharges the PPU's DC-DC setpoint over the pulse's samples
            int setpoint = BitConverter.ToUInt16(ppuConfig, 1), peakVoltage = 0, sumVoltage = 0, peakCurrent = 0, sumCurrent = 0;
            for (int i = 0; i < SamplesPerPulse; i++)
            {
                int voltage = setpoint * (SamplesPerPulse - i) / SamplesPerPulse, current = voltage / 10;
                rawFifo.Enqueue(Record((byte)resettableTotal, (UInt16)voltage, (UInt16)current));
                peakVoltage = Math.Max(peakVoltage, voltage);
                peakCurrent = Math.Max(peakCurrent, current);
                sumVoltage += voltage;
                sumCurrent += current;
            }
            statsFifo.Enqueue(Record((byte)thruster, SamplesPerPulse, (UInt16)peakVoltage, (UInt16)(sumVoltage / SamplesPerPulse), (UInt16)peakCurrent, (UInt16)(sumCurrent / SamplesPerPulse)));
        }

        static byte[] Record(byte index, params UInt16[] values)
        {
            var record = new List<byte> { index };
            foreach (var value in values)
                record.AddRange(BitConverter.GetBytes(value));
            return record.ToArray();
        }

        void Restart()
        {
            started = now;
            running = false;
            stepsTotal = stepsDone;
            resettableTotal = 0;
            Array.Clear(resettableCounts);
            rawFifo.Clear();
            statsFifo.Clear();
        }
    }
}
