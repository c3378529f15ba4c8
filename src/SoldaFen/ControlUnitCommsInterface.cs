/*
 * Talks to a control unit over a serial port. Each request is SLIP-framed: special bytes are
 * escaped and an END byte closes the frame. The code then blocks until one SLIP-framed reply
 * arrives. Telecommands and telemetry requests share a 4-byte header (destination, 0x00, command
 * code, sub-address), then a payload and a CRC-16. Each reply is checked against that header with
 * source and destination swapped. Public setters wrap Telecommand and return whether a valid
 * acknowledgement came back. Public getters wrap Telemetry, require an exact payload length, and
 * unpack fields with BitConverter. Open must be called first; the bootloader methods use the same
 * framing with a one-byte command and an additive checksum instead.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace SoldaFen
{
    public class ControlUnitCommsInterface
    {
        /// <summary>
        /// Created in the constructor; every read, write and buffer discard below goes through this
        /// one port.
        /// </summary>
        SerialPort serialPort;

        public string PortName
        {
            get { return serialPort.PortName; }
            // SerialPort refuses a new port name while open, so set this before calling Open.
            set { serialPort.PortName = value; }
        }

        public bool IsOpen
        {
            get { return serialPort.IsOpen; }
            // Assigning IsOpen has no effect; the state only changes through Open and Close.
            set { }
        }

        /// <summary>
        /// Built once per instance and shared by every CRC computed on outgoing frames and replies.
        /// 0x8408 is the bit-reversed form of the CCITT polynomial 0x1021.
        /// </summary>
        readonly UInt16[] Crc16LookupTable = HashFunction.GenerateCrc16LookupTable(0x8408, false);

        /// <summary>
        /// Configures 8 data bits, no parity, one stop bit at 115200 baud. The 500 ms read timeout
        /// is what ends ReceiveSerialPacket when the device stays silent.
        /// </summary>
        public ControlUnitCommsInterface()
        {
            try
            {
                // Setup the Serial Port
                serialPort = new SerialPort();
                serialPort.Parity = Parity.None;
                serialPort.DataBits = 8;
                serialPort.StopBits = StopBits.One;
                serialPort.BaudRate = 115200;
                serialPort.ReadTimeout = 500;
                serialPort.WriteTimeout = 500;
            }
            catch
            {
            }
        }

        /// <summary>
        /// If the object is collected with the port still open, the finalizer closes it.
        /// </summary>
        ~ControlUnitCommsInterface()
        {
            if (serialPort.IsOpen)
                serialPort.Close();
        }

        /// <summary>
        /// Any exception from opening the port, such as a missing or busy port, reaches the caller.
        /// </summary>
        public void Open()
        {
            try
            {
                // With count 0 the escaping loop in SendSerialPacket adds nothing, so only a
                // single END byte (0xC0) goes out after opening.
                serialPort.Open();

                // Nudge the comms so they're fully aligned
                SendSerialPacket(new byte[1], 0, 0);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Exceptions from closing reach the caller just as in Open.
        /// </summary>
        public void Close()
        {
            try
            {
                serialPort.Close();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Drops bytes already received but not yet read. Telecommand and Telemetry call it before
        /// sending, so leftovers from an earlier exchange are not parsed as the new reply.
        /// </summary>
        public void DiscardInBuffer()
        {
            serialPort.DiscardInBuffer();
        }

        /// <summary>
        /// A negative length means "to the end of the array": for a 10-byte array with offset 2 the
        /// CRC covers 8 bytes.
        /// </summary>
        UInt16 CalculateCrc16(byte[] data, Int32 offset = 0, Int32 length = -1)
        {
            if (length < 0)
                length = data.Count() - offset;

            // The CRC starts from 0xFFFF. The same call checks replies, so both directions must
            // keep this start value.
            return HashFunction.CalculateCrc16(data, offset, length, Crc16LookupTable, false, 0xFFFF);
        }

        /// <summary>
        /// Escapes the payload and appends END. There is no leading END. For example, {0x01, 0xC0,
        /// 0xDB} is sent as {0x01, 0xDB, 0xDC, 0xDB, 0xDD, 0xC0}. Returns false only if the write
        /// throws, for example after the 500 ms write timeout.
        /// </summary>
        bool SendSerialPacket(byte[] buffer, int offset, int count)
        {
            // The capacity is only a starting size; the list grows when escapes make the frame
            // longer than the input.
            List<byte> tmpBuffer = new List<byte>(buffer.Length);

            for (int i = 0; i < count; i++)
            {
                switch (buffer[offset + i])
                {
                    case (int)SlipEncodingBytes.END:
                        tmpBuffer.Add((byte)SlipEncodingBytes.ESC);
                        tmpBuffer.Add((byte)SlipEncodingBytes.ESC_END);
                        break;

                    case (int)SlipEncodingBytes.ESC:
                        tmpBuffer.Add((byte)SlipEncodingBytes.ESC);
                        tmpBuffer.Add((byte)SlipEncodingBytes.ESC_ESC);
                        break;

                    default:
                        tmpBuffer.Add(buffer[offset + i]);
                        break;
                }
            }

            tmpBuffer.Add((byte)SlipEncodingBytes.END);

            try
            {
                serialPort.Write(tmpBuffer.ToArray(), 0, tmpBuffer.Count);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads one byte at a time until END and undoes the SLIP escapes. An ESC byte is dropped
        /// and only remembered in previousByte, so the byte after it is translated if it is ESC_END
        /// or ESC_ESC. For example, 0x01 0xDB 0xDC 0xC0 decodes to {0x01, 0xC0}. A frame that is
        /// just END yields an empty array.
        /// </summary>
        byte[] ReceiveSerialPacket()
        {
            byte receivedByte = 0;
            byte previousByte = 0;
            List<byte> escapedBuffer = new List<byte>();
            byte[] buffer;

            // Receive packet
            while (true)
            {
                try
                {
                    // Each ReadByte may block for up to the 500 ms ReadTimeout. A reply that keeps
                    // trickling in can therefore take longer than 500 ms in total.
                    receivedByte = (byte)serialPort.ReadByte();
                }
                catch
                {
                    // On a timeout or any other read error, bytes gathered so far are discarded.
                    // Callers then see an empty array, which fails their length checks.
                    buffer = new byte[0];
                    break;
                }
                
                if (receivedByte == (byte)SlipEncodingBytes.END)
                {
                    buffer = escapedBuffer.ToArray();
                    break;
                }
                else
                {
                    if ((receivedByte == (byte)SlipEncodingBytes.ESC_END) && (previousByte == (byte)SlipEncodingBytes.ESC))
                        escapedBuffer.Add((byte)SlipEncodingBytes.END);
                    else if ((receivedByte == (byte)SlipEncodingBytes.ESC_ESC) && (previousByte == (byte)SlipEncodingBytes.ESC))
                        escapedBuffer.Add((byte)SlipEncodingBytes.ESC);
                    else if (receivedByte != (byte)SlipEncodingBytes.ESC)
                        escapedBuffer.Add(receivedByte);

                    // The raw byte is stored, not the decoded one, so only an immediately
                    // preceding ESC changes how the current byte is read.
                    previousByte = receivedByte;
                }
            }

            return buffer;
        }

        /// <summary>
        /// Computes the thermistor resistance from its divider with R1, R2 = R1 / (full/adc - 1),
        /// then applies the Beta equation 1/T = 1/T0 + ln(R2/R0)/Beta and converts kelvin to
        /// Celsius. With adc 2047.5 of 4095 and R0 = R1, R2 equals R0, the log is 0, and the result
        /// is 298.15 K, which is 25.0 °C.
        /// </summary>
        double thermistorTemperature(double adcValue, double adcFullScale, double T0, double R0, double R1, double Beta)
        {
            // In double arithmetic both ends of the range give -273.15. At adc 0, R2 becomes 0 and
            // the log is negative infinity. At adc equal to full scale, R2 becomes infinite.
            double R2 = R1 / (adcFullScale / adcValue - 1);
            return (1.0 / (1.0 / T0 + 1.0 / Beta * Math.Log(R2 / R0))) - 273.15;
        }

        /// <summary>
        /// Turns the 32 raw 12-bit counts from GetOnboardTlm into scaled values; indices not
        /// assigned below stay 0. The input needs at least 29 elements because index 28 is read.
        /// </summary>
        public double[] ConvertOnboardTlm(UInt16[] data)
        {
            double[] convertedData = new double[32];
            // A count maps to 0–5.0 via /4095*5.0, so a count of 2048 gives about 2.5006.
            convertedData[0] = (double)data[0] / 4095 * 5.0;                                                                            // COMV
            // The extra factor 1560/1000 = 1.56 scales the 5 V reading up, so full scale gives
            // 7.8.
            convertedData[1] = (double)data[1] / 4095 * 1560 / 1000 * 5.0;                                                              // 3V3V
            convertedData[2] = (double)data[2] / 4095 * 4300 / 1000 * 5.0;                                                              // 5V0A
            // The factor 11000/1000 = 11 makes full scale 55.0.
            convertedData[3] = (double)data[3] / 4095 * 11000 / 1000 * 5.0;                                                             // P28V
            // The voltage is divided by 50 and by 0.1, then multiplied by 1000: a count of 4095
            // gives 5/50/0.1*1000 = 1000.
            convertedData[4] = (double)data[4] / 4095 * 5.0 / 50 / 0.1 * 1000;                                                          // 3V3C
            convertedData[5] = (double)data[5] / 4095 * 5.0 / 50 / 0.1 * 1000;                                                          // 5V0C
            // The divisor here is 0.012 instead of 0.1, so full scale gives about 8333.3.
            convertedData[6] = (double)data[6] / 4095 * 5.0 / 50 / 0.012 * 1000;                                                        // PC28      
            // Uses R0 = 10 kΩ, Beta 3936 and a 10 kΩ divider resistor for these three channels.
            convertedData[7] = thermistorTemperature(data[7], 4095, 298.15, 10000, 10000, 3936);                                        // MCUT
            convertedData[8] = thermistorTemperature(data[8], 4095, 298.15, 10000, 10000, 3936);                                        // CCUT
            convertedData[9] = thermistorTemperature(data[9], 4095, 298.15, 10000, 10000, 3936);                                        // PCUT
            // These four channels use R0 = 100 kΩ with Beta 4092, still against a 10 kΩ divider
            // resistor.
            convertedData[10] = thermistorTemperature(data[10], 4095, 298.15, 100000, 10000, 4092);                                     // OCT
            convertedData[11] = thermistorTemperature(data[11], 4095, 298.15, 100000, 10000, 4092);                                     // PUT-X
            convertedData[12] = thermistorTemperature(data[12], 4095, 298.15, 100000, 10000, 4092);                                     // PUT-Y
            convertedData[13] = thermistorTemperature(data[13], 4095, 298.15, 100000, 10000, 4092);                                     // SMT
            convertedData[16] = (double)data[16] / 4095 * 5.0;                                                                          // VBA
            convertedData[17] = (double)data[17] / 4095 * 5.0;                                                                          // VBB
            convertedData[18] = (double)data[18] / 4095 * 1560 / 1000 * 5.0;                                                            // PVIN
            convertedData[21] = (double)data[21] / 4095 * 5.0 / 50 / 0.1 * 1000;                                                        // PCOMC
            // These two use R0 = 10 kΩ with Beta 3435.
            convertedData[27] = thermistorTemperature(data[27], 4095, 298.15, 10000, 10000, 3435);                                      // CIT
            convertedData[28] = thermistorTemperature(data[28], 4095, 298.15, 10000, 10000, 3435);                                      // RIT

            return convertedData;
        }

        /// <summary>
        /// Request command codes go in byte 2 of a frame. Valid replies carry 0xA5 for a
        /// telecommand and 0xA4 for telemetry, which are these codes with 0xA0 set.
        /// </summary>
        enum CommandCodes
        {
            Telecommand = 0x05,
            Telemetry = 0x04
        }

        /// <summary>
        /// Requests start with this byte followed by 0x00. A valid reply must start 0x00 then this
        /// byte, with the two address bytes swapped.
        /// </summary>
        enum CommsAddress
        {
            NanoThruster = 0x01
        }

        /// <summary>
        /// These addresses lie in the 0x30000000 range and are mostly 4 bytes apart. SetFwRegister
        /// and GetFwRegister take a raw UInt32 address, so a value here must be cast to be passed.
        /// </summary>
        enum FirmwareAddress
        {
            Version = 0x30000000,
            Runtime = 0x30000004,
            OnboardTelemetery = 0x30000008,
            TriggerControl0 = 0x30000048,
            TriggerControl1 = 0x3000004c,
            TriggerStatus0 = 0x30000050,
            SwitchControl0 = 0x30000054,
            SwitchControl1 = 0x30000058,
            SwitchStatus0 = 0x3000005c,
            PpuControl0 = 0x30000060,
            PpuStatus0 = 0x30000064,
            MeasurmentControl0 = 0x30000068,
            MeasurmentStatus0 = 0x3000006c,
            MeasurmentStatus1 = 0x30000070,
            TriggerCount = 0x30000074,
            StepperControl0 = 0x30000084,
            StepperControl1 = 0x30000088,
            StepperStatus0 = 0x3000008c,
            EncoderPositions = 0x30000090,
            SoftReset = 0x300000a0,
            TestMode = 0x300000a4,
            TriggerControlSram = 0x30010000,
            SwitchControlSram = 0x30020000,
            RawDataFifo = 0x30030000,
            StatsFifo = 0x30040000
        }

        /// <summary>
        /// Sent in byte 3 of a telecommand, and the reply must echo it in the same position.
        /// </summary>
        enum TelecommandAddress
        {
            Reset = 0x00,
            UtcTime = 0x01,
            TriggerSource = 0x02,
            TriggerTable = 0x03,
            TriggerTableConfig = 0x04,
            SwitchTable = 0x05,
            SwitchTableConfig = 0x06,
            TriggerStart = 0x07,
            TriggerStop = 0x08,
            PpuConfig = 0x09,
            MeasurementConfig = 0x0A,
            StepperConfig = 0x0B,
            StepperOperate = 0x0C,
            FwRegister = 0x70,
            Nvm = 0x71
        }

        /// <summary>
        /// All telemetry sub-addresses have bit 7 set. FwRegister and Nvm are 0x80 above their
        /// telecommand counterparts: 0x70 becomes 0xF0 and 0x71 becomes 0xF1.
        /// </summary>
        enum TelemtryAddress
        {
            PartNumber = 0x80,
            SerialNumber = 0x81,
            VersionInfo = 0x82,
            DeviceInfo = 0x83,
            Runtime = 0x84,
            UtcTime = 0x85,
            OnboardTlm = 0x86,
            TriggerStatus = 0x87,
            SwitchStatus = 0x88,
            PpuStatus = 0x89,
            MeasurmentStatus = 0x90,
            RawDataFifo = 0x91,
            StatsFifo = 0x92,
            ResettableTriggerCounters = 0x93,
            PersistentTriggerCounters = 0x94,
            StepperStatus = 0x95,
            EncoderPositions = 0x96,
            FwRegister = 0xF0,
            Nvm = 0xF1
        }

        enum PacketErrors
        {
            None = 0x00,
            Framing = 0x01,
            Crc = 0x02,
            InvalidCommandCode = 0x03,
            InvalidTelecommand = 0x04,
            InvalidTelemetry = 0x05,
            Length = 0x06,
            Parameter = 0x07
        }

        /// <summary>
        /// END, ESC, ESC_END and ESC_ESC are the standard SLIP framing bytes. ACK is the
        /// single-byte success reply checked by BootloaderSetNvm.
        /// </summary>
        enum SlipEncodingBytes : byte
        {
            ACK = 0x06,
            NAK = 0x15,
            END = 0xC0,
            ESC = 0xDB,
            ESC_END = 0xDC,
            ESC_ESC = 0xDD
        }

        /// <summary>
        /// Frame layout before SLIP is [0x01][0x00][0x05][address][payload][CRC], with the CRC
        /// computed over everything before it. A count of -1 means the rest of data from offset.
        /// The reply's payload is not used; only its validity decides the result.
        /// </summary>
        bool Telecommand(TelecommandAddress address, byte[] data, int offset = 0, int count = -1)
        {
            List<byte> buffer = new List<byte>();
            if (count < 0)
                count = data.Length - offset;

            // Format the telecommand
            buffer.Add((byte)CommsAddress.NanoThruster);
            buffer.Add(0x00);
            buffer.Add((byte)CommandCodes.Telecommand);
            buffer.Add((byte)address);
            buffer.AddRange(data.Skip(offset).Take(count));
            // BitConverter writes the CRC in host byte order, low byte first on little-endian
            // machines. The reply CRC is read back the same way with ToUInt16.
            buffer.AddRange(BitConverter.GetBytes(CalculateCrc16(buffer.ToArray(), 0)));

            // Send the telecommand
            DiscardInBuffer();
            // The send result is not checked. A failed write shows up as a missing or invalid
            // reply, which returns false.
            SendSerialPacket(buffer.ToArray(), 0, buffer.Count);
            byte[] receiveBuffer = ReceiveSerialPacket();

            // The reply must have at least 6 bytes (4 header bytes plus 2 CRC bytes), start 0x00,
            // 0x01, 0xA5, echo the sub-address, and end with the CRC of all bytes before the last
            // two.
            if (!((receiveBuffer.Length >= 6) && (receiveBuffer[0] == 0x00) && (receiveBuffer[1] == (byte)CommsAddress.NanoThruster) && (receiveBuffer[2] == 0xA5) && (receiveBuffer[3] == (byte)address) && (BitConverter.ToUInt16(receiveBuffer, receiveBuffer.Length - 2) == CalculateCrc16(receiveBuffer, 0, receiveBuffer.Length - 2))))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the same framing as Telecommand with code 0x04, and data may be null when the
        /// request has no parameters. Returns the reply with its 4-byte header and 2-byte CRC
        /// removed. Any failure gives an empty array, which callers cannot tell apart from a valid
        /// empty payload.
        /// </summary>
        byte[] Telemetry(TelemtryAddress address, byte[] data = null)
        {
            List<byte> buffer = new List<byte>();
            buffer.Add((byte)CommsAddress.NanoThruster);
            buffer.Add(0x00);
            buffer.Add((byte)CommandCodes.Telemetry);
            buffer.Add((byte)address);
            if (data != null)
                buffer.AddRange(data);
            buffer.AddRange(BitConverter.GetBytes(CalculateCrc16(buffer.ToArray(), 0)));

            // Send the telemetry request
            DiscardInBuffer();
            SendSerialPacket(buffer.ToArray(), 0, buffer.Count);
            byte[] receiveBuffer = ReceiveSerialPacket();

            // Same checks as in Telecommand, except the reply code must be 0xA4.
            if (!((receiveBuffer.Length >= 6) && (receiveBuffer[0] == 0x00) && (receiveBuffer[1] == (byte)CommsAddress.NanoThruster) && (receiveBuffer[2] == 0xA4) && (receiveBuffer[3] == (byte)address) && (BitConverter.ToUInt16(receiveBuffer, receiveBuffer.Length - 2) == CalculateCrc16(receiveBuffer, 0, receiveBuffer.Length - 2))))
            {
                return new byte[0];
            }
            // For a 10-byte reply, Take keeps bytes 0–7 and Skip(4) leaves bytes 4–7 as the
            // payload.
            return receiveBuffer.Take(receiveBuffer.Length - 2).Skip(4).ToArray();
        }

        /// <summary>
        /// Builds an 80-byte record and writes it to NVM at 0x0003F200 through SetNvm. The layout
        /// is 4 address bytes, 32 part-number bytes, 32 serial-number bytes, two UInt32 values, the
        /// 0x1234 marker and a CRC over the preceding 78 bytes.
        /// </summary>
        public bool SetConfigInfo(byte[] commsAddress, string partNumber, string serialNumber, uint hardwareVersion, uint testMode)
        {
            byte[] fixedCommsAddress = (byte[])commsAddress.Clone();
            // Array.Resize zero-pads a shorter address and truncates a longer one to 4 bytes; the
            // clone leaves the caller's array untouched.
            Array.Resize(ref fixedCommsAddress, 4);

            List<byte> data = new List<byte>();
            // Encoding.ASCII turns non-ASCII characters into '?'. The 32-byte resize then pads
            // with zeros or cuts off longer strings.
            byte[] fixedPartNumber = Encoding.ASCII.GetBytes(partNumber);
            Array.Resize(ref fixedPartNumber, 32);
            byte[] fixedSerialNumber = Encoding.ASCII.GetBytes(serialNumber);
            Array.Resize(ref fixedSerialNumber, 32);

            data.AddRange(fixedCommsAddress);
            data.AddRange(fixedPartNumber);
            data.AddRange(fixedSerialNumber);
            data.AddRange(BitConverter.GetBytes(hardwareVersion));
            data.AddRange(BitConverter.GetBytes(testMode));
            data.AddRange(BitConverter.GetBytes((UInt16)0x1234));
            // This inner CRC belongs to the record itself and is separate from the frame CRC that
            // Telecommand adds later.
            data.AddRange(BitConverter.GetBytes(CalculateCrc16(data.ToArray(), 0)));

            return SetNvm(0x0003F200, data.ToArray());
        }

        public bool Reset()
        {
            // The payload is empty, so the frame is just the header and CRC.
            return Telecommand(TelecommandAddress.Reset, new byte[0]);
        }

        public bool SetUtcTime(UInt64 utcTime)
        {
            // Sends the 64-bit time as 8 bytes in host byte order.
            return Telecommand(TelecommandAddress.UtcTime, BitConverter.GetBytes(utcTime));
        }

        public bool SetTriggerSource(byte source)
        {
            // The byte is widened to Int16, so two bytes are sent: the source, then 0x00 on a
            // little-endian host.
            return Telecommand(TelecommandAddress.TriggerSource, BitConverter.GetBytes((Int16)source));
        }

        /// <summary>
        /// Payload is a 2-byte start address followed by 4 bytes per entry, all in one frame. For
        /// example, 3 entries give 2 + 12 = 14 payload bytes. A count of -1 takes every entry from
        /// offset to the end.
        /// </summary>
        public bool UploadTriggerTable(UInt16 address, UInt32[] data, int offset = 0, int count = -1)
        {
            List<byte> tmpBuffer = new List<byte>();
            if (count < 0)
                count = data.Length - offset;

            tmpBuffer.AddRange(BitConverter.GetBytes(address));
            for (int i = 0; i < count; i++)
                tmpBuffer.AddRange(BitConverter.GetBytes(data[i + offset]));

            return Telecommand(TelecommandAddress.TriggerTable, tmpBuffer.ToArray());
        }

        /// <summary>
        /// Payload is 4 bytes: start pointer, stop pointer, then the 16-bit loop count.
        /// </summary>
        public bool SetTriggerTableConfig(byte startPointer, byte stopPointer, UInt16 loops)
        {
            List<byte> tmpBuffer = new List<byte>();
            tmpBuffer.Add(startPointer);
            tmpBuffer.Add(stopPointer);
            tmpBuffer.AddRange(BitConverter.GetBytes(loops));

            return Telecommand(TelecommandAddress.TriggerTableConfig, tmpBuffer.ToArray());
        }

        /// <summary>
        /// Uses the same layout as UploadTriggerTable: a 2-byte address, then 4 bytes per entry,
        /// sent under the switch-table sub-address.
        /// </summary>
        public bool UploadSwitchTable(UInt16 address, UInt32[] data, int offset = 0, int count = -1)
        {
            List<byte> tmpBuffer = new List<byte>();
            if (count < 0)
                count = data.Length - offset;
            tmpBuffer.AddRange(BitConverter.GetBytes(address));
            for (int i = 0; i < count; i++)
                tmpBuffer.AddRange(BitConverter.GetBytes(data[i + offset]));

            return Telecommand(TelecommandAddress.SwitchTable, tmpBuffer.ToArray());
        }

        public bool SetSwitchTableConfig(byte startPointer, byte stopPointer)
        {
            // Payload is exactly two bytes: start pointer, then stop pointer.
            return Telecommand(TelecommandAddress.SwitchTableConfig, new byte[] { startPointer, stopPointer });
        }

        public bool TriggerStart()
        {
            // Sends no payload, only the header and CRC.
            return Telecommand(TelecommandAddress.TriggerStart, new byte[0]);
        }

        public bool TriggerStop()
        {
            // Sends no payload, like TriggerStart.
            return Telecommand(TelecommandAddress.TriggerStop, new byte[0]);
        }

        /// <summary>
        /// Payload is 3 bytes: the control byte, then the 16-bit setpoint.
        /// </summary>
        public bool SetPpuConfig(byte controlBits, UInt16 dcdcSetpoint)
        {
            List<byte> tmpBuffer = new List<byte>();
            tmpBuffer.Add(controlBits);
            tmpBuffer.AddRange(BitConverter.GetBytes(dcdcSetpoint));

            return Telecommand(TelecommandAddress.PpuConfig, tmpBuffer.ToArray());
        }

        /// <summary>
        /// Payload is 5 bytes: control byte, 16-bit threshold, sample rate, capture select.
        /// </summary>
        public bool SetMeasurementConfig(byte controlBits, UInt16 pulseThrueshold, byte sampleRate, byte captureSelect)
        {
            List<byte> tmpBuffer = new List<byte>();
            tmpBuffer.Add(controlBits);
            tmpBuffer.AddRange(BitConverter.GetBytes(pulseThrueshold));
            tmpBuffer.Add(sampleRate);
            tmpBuffer.Add(captureSelect);

            return Telecommand(TelecommandAddress.MeasurementConfig, tmpBuffer.ToArray());
        }

        /// <summary>
        /// Payload is 3 bytes: acceleration, then the 16-bit maximum speed.
        /// </summary>
        public bool SetStepperConfig(byte acceleration, UInt16 maxSpeed)
        {
            List<byte> tmpBuffer = new List<byte>();
            tmpBuffer.Add(acceleration);
            tmpBuffer.AddRange(BitConverter.GetBytes(maxSpeed));

            return Telecommand(TelecommandAddress.StepperConfig, tmpBuffer.ToArray());
        }

        /// <summary>
        /// Payload is 4 bytes; steps is signed, so negative values are sent in two's complement.
        /// </summary>
        public bool SetStepperOperate(byte controlBits, byte stepperSelect, Int16 steps)
        {
            List<byte> tmpBuffer = new List<byte>();
            tmpBuffer.Add(controlBits);
            tmpBuffer.Add(stepperSelect);
            tmpBuffer.AddRange(BitConverter.GetBytes(steps));

            return Telecommand(TelecommandAddress.StepperOperate, tmpBuffer.ToArray());
        }

        /// <summary>
        /// Payload is a 4-byte register address followed by 4 bytes per word, all sent in one
        /// telecommand.
        /// </summary>
        public bool SetFwRegister(UInt32 address, UInt32[] data, int offset = 0, int count = -1)
        {
            List<byte> tmpBuffer = new List<byte>();
            if (count < 0)
                count = data.Length - offset;
            tmpBuffer.AddRange(BitConverter.GetBytes(address));
            for (int i = 0; i < count; i++)
                tmpBuffer.AddRange(BitConverter.GetBytes(data[i + offset]));

            return Telecommand(TelecommandAddress.FwRegister, tmpBuffer.ToArray());
        }

        /// <summary>
        /// Payload is a 4-byte NVM address followed by count raw bytes taken from offset.
        /// </summary>
        public bool SetNvm(UInt32 address, byte[] data, int offset = 0, int count = -1)
        {
            List<byte> tmpBuffer = new List<byte>();
            if (count < 0)
                count = data.Length - offset;
            tmpBuffer.AddRange(BitConverter.GetBytes(address));
            tmpBuffer.AddRange(data.Skip(offset).Take(count));

            return Telecommand(TelecommandAddress.Nvm, tmpBuffer.ToArray());
        }

        /// <summary>
        /// The payload is decoded as UTF-8. An empty result, whether from a failed exchange or an
        /// empty reply, returns false.
        /// </summary>
        public bool GetPartNumber(out string partNumber)
        {
            partNumber = System.Text.Encoding.UTF8.GetString(Telemetry(TelemtryAddress.PartNumber, null));
            return partNumber != string.Empty;
        }

        /// <summary>
        /// Works like GetPartNumber: an empty decoded string returns false.
        /// </summary>
        public bool GetSerialNumber(out string serialNumber)
        {
            serialNumber = System.Text.Encoding.UTF8.GetString(Telemetry(TelemtryAddress.SerialNumber));
            return serialNumber != string.Empty;
        }

        /// <summary>
        /// The outputs are zeroed first so they are defined even when the reply is not exactly 12
        /// bytes, which is three UInt32 values.
        /// </summary>
        public bool GetVersionInfo(out UInt32 hardwareVersion, out UInt32 softwareVersion, out UInt32 firmwareVersion)
        {
            byte[] receivedData = Telemetry(TelemtryAddress.VersionInfo);
            hardwareVersion = softwareVersion = firmwareVersion = 0;
            if (receivedData.Length != 12)
                return false;

            hardwareVersion = BitConverter.ToUInt32(receivedData, 0);
            softwareVersion = BitConverter.ToUInt32(receivedData, 4);
            firmwareVersion = BitConverter.ToUInt32(receivedData, 8);
            return true;
        }

        /// <summary>
        /// Requires 22 bytes, split as 16 + 4 + 2. On failure the caller still gets zero-filled
        /// arrays of those sizes.
        /// </summary>
        public bool GetDeviceInfo(out byte[] serialNumber, out byte[] userCode, out byte[] designVersion)
        {
            byte[] receivedData = Telemetry(TelemtryAddress.DeviceInfo);
            serialNumber = new byte[16];
            userCode = new byte[4];
            designVersion = new byte[2];
            if (receivedData.Length != 22)
                return false;

            Array.Copy(receivedData, 0, serialNumber, 0, 16);
            Array.Copy(receivedData, 16, userCode, 0, 4);
            Array.Copy(receivedData, 20, designVersion, 0, 2);
            return true;
        }

        public bool GetRuntime(out UInt32 runtime)
        {
            byte[] receivedData = Telemetry(TelemtryAddress.Runtime);
            runtime = 0;
            // Only an exact 4-byte payload is accepted.
            if (receivedData.Length != 4)
                return false;

            runtime = BitConverter.ToUInt32(receivedData, 0);
            return true;
        }

        public bool GetUtcTime(out UInt64 utcTime)
        {
            byte[] receivedData = Telemetry(TelemtryAddress.UtcTime);
            utcTime = 0;
            // Only an exact 8-byte payload is accepted.
            if (receivedData.Length != 8)
                return false;

            utcTime = BitConverter.ToUInt64(receivedData, 0);
            return true;
        }

        /// <summary>
        /// Requires 64 bytes, which become 32 UInt16 counts in host byte order; the result can be
        /// passed to ConvertOnboardTlm.
        /// </summary>
        public bool GetOnboardTlm(out UInt16[] onboardTlm)
        {
            byte[] receivedData = Telemetry(TelemtryAddress.OnboardTlm);
            onboardTlm = new UInt16[32];
            if (receivedData.Length != 64)
                return false;

            for (int i = 0; i < onboardTlm.Length; i++)
                onboardTlm[i] = BitConverter.ToUInt16(receivedData, i * 2);

            return true;
        }

        /// <summary>
        /// Requires 4 bytes: a busy flag (any nonzero value counts as busy), the current pointer,
        /// then a 16-bit loop count.
        /// </summary>
        public bool GetTriggerStatus(out bool busy, out byte currentPointer, out UInt16 remainingLoops)
        {
            byte[] receivedData = Telemetry(TelemtryAddress.TriggerStatus);
            if (receivedData.Length != 4)
            {
                busy = false;
                currentPointer = 0;
                remainingLoops = 0;
                return false;
            }

            busy = receivedData[0] != 0;
            currentPointer = receivedData[1];
            remainingLoops = BitConverter.ToUInt16(receivedData, 2);
            return true;
        }

        /// <summary>
        /// Requires 2 bytes: a busy flag, then the current pointer.
        /// </summary>
        public bool GetSwitchStatus(out bool busy, out byte currentPointer)
        {
            byte[] receivedData = Telemetry(TelemtryAddress.SwitchStatus);
            if (receivedData.Length != 2)
            {
                busy = false;
                currentPointer = 0;
                return false;
            }

            busy = receivedData[0] != 0;
            currentPointer = receivedData[1];
            return true;
        }

        /// <summary>
        /// Requires 3 bytes: a flag byte, then the 16-bit voltage read at offset 1.
        /// </summary>
        public bool GetPpuStatus(out byte overCurrent, out UInt16 dcdcVoltage)
        {
            byte[] receivedData = Telemetry(TelemtryAddress.PpuStatus);
            if (receivedData.Length != 3)
            {
                overCurrent = 0;
                dcdcVoltage = 0;
                return false;
            }

            overCurrent = receivedData[0];
            dcdcVoltage = BitConverter.ToUInt16(receivedData, 1);
            return true;
        }

        /// <summary>
        /// Requires 5 bytes: a busy flag, then the two 16-bit FIFO levels at offsets 1 and 3.
        /// </summary>
        public bool GetMeasurmentStatus(out bool busy, out UInt16 rawFifoUsed, out UInt16 statsFifoUsed)
        {
            byte[] receivedData = Telemetry(TelemtryAddress.MeasurmentStatus);
            if (receivedData.Length != 5)
            {
                busy = false;
                rawFifoUsed = 0;
                statsFifoUsed = 0;
                return false;
            }

            busy = receivedData[0] != 0;
            rawFifoUsed = BitConverter.ToUInt16(receivedData, 1);
            statsFifoUsed = BitConverter.ToUInt16(receivedData, 3);
            return true;
        }

        /// <summary>
        /// Reads count samples in requests of at most 32. Each request sends the chunk size as a
        /// UInt16, and each sample takes 5 bytes: an index byte plus two UInt16 values. For
        /// example, 70 samples need requests of 32, 32 and 6. A count of 0 sends nothing and
        /// returns true.
        /// </summary>
        public bool GetRawDataFifo(out byte[] pulseIndex, out UInt16[] voltage, out UInt16[] current, UInt16 count)
        {
            pulseIndex = new byte[count];
            voltage = new UInt16[count];
            current = new UInt16[count];
            int samplesRead = 0;
            while (samplesRead < count)
            {
                int readAmount = Math.Min(32, (count - samplesRead));
                byte[] receivedData = Telemetry(TelemtryAddress.RawDataFifo, BitConverter.GetBytes((UInt16)(readAmount)));
                // Integer division means a reply with 1–4 extra bytes still passes. On failure,
                // entries already filled are kept and the rest stay 0.
                if ((receivedData.Length / 5) != readAmount)
                    return false;

                for (int i = 0; i < readAmount; i++)
                {
                    pulseIndex[samplesRead] = receivedData[i * 5];
                    voltage[samplesRead] = BitConverter.ToUInt16(receivedData, i * 5 + 1);
                    current[samplesRead] = BitConverter.ToUInt16(receivedData, i * 5 + 3);
                    samplesRead++;
                }
            }

            return true;
        }

        /// <summary>
        /// Works like GetRawDataFifo but with at most 16 records per request and 11 bytes per
        /// record: an index byte plus five UInt16 values. For example, 40 records need requests of
        /// 16, 16 and 8.
        /// </summary>
        public bool GetStatsFifo(out byte[] thrusterIndex, out UInt16[] pulseSampleCount, out UInt16[] peakVoltage, out UInt16[] averageVoltage, out UInt16[] peakCurrent, out UInt16[] averageCurrent, UInt16 count)
        {
            thrusterIndex = new byte[count];
            pulseSampleCount = new UInt16[count];
            peakVoltage = new UInt16[count];
            averageVoltage = new UInt16[count];
            peakCurrent = new UInt16[count];
            averageCurrent = new UInt16[count];
            int samplesRead = 0;
            while (samplesRead < count)
            {
                int readAmount = Math.Min(16, (count - samplesRead));
                byte[] receivedData = Telemetry(TelemtryAddress.StatsFifo, BitConverter.GetBytes((UInt16)(readAmount)));
                // As in GetRawDataFifo, the check uses integer division, and a failed chunk leaves
                // earlier records filled and later ones zero.
                if ((receivedData.Length / 11) != readAmount)
                    return false;

                for (int i = 0; i < readAmount; i++)
                {
                    thrusterIndex[samplesRead] = receivedData[i * 11];
                    pulseSampleCount[samplesRead] = BitConverter.ToUInt16(receivedData, i * 11 + 1);
                    peakVoltage[samplesRead] = BitConverter.ToUInt16(receivedData, i * 11 + 3);
                    averageVoltage[samplesRead] = BitConverter.ToUInt16(receivedData, i * 11 + 5);
                    peakCurrent[samplesRead] = BitConverter.ToUInt16(receivedData, i * 11 + 7);
                    averageCurrent[samplesRead] = BitConverter.ToUInt16(receivedData, i * 11 + 9);
                    samplesRead++;
                }
            }

            return true;
        }

        /// <summary>
        /// Requires 12 bytes: a UInt32 total, then four UInt16 counters starting at offset 4.
        /// </summary>
        public bool GetResettableTriggerCounters(out UInt32 triggerTotal, out UInt16[] triggerCounters)
        {
            byte[] receivedData = Telemetry(TelemtryAddress.ResettableTriggerCounters);
            triggerTotal = 0;
            triggerCounters = new UInt16[4];
            if (receivedData.Length != 12)
                return false;

            triggerTotal = BitConverter.ToUInt32(receivedData, 0);
            for (int i = 0; i < triggerCounters.Length; i++)
                triggerCounters[i] = BitConverter.ToUInt16(receivedData, 4 + i * 2);

            return true;
        }

        /// <summary>
        /// Requires 20 bytes: a UInt32 total, then four UInt32 counters starting at offset 4.
        /// </summary>
        public bool GetPersistentTriggerCounters(out UInt32 triggerTotal, out UInt32[] triggerCounters)
        {
            byte[] receivedData = Telemetry(TelemtryAddress.PersistentTriggerCounters);
            triggerTotal = 0;
            triggerCounters = new UInt32[4];
            if (receivedData.Length != 20)
                return false;

            triggerTotal = BitConverter.ToUInt32(receivedData, 0);
            for (int i = 0; i < triggerCounters.Length; i++)
                triggerCounters[i] = BitConverter.ToUInt32(receivedData, 4 + i * 4);

            return true;
        }

        /// <summary>
        /// Requires 5 bytes: a busy flag, then the completed and remaining step counts.
        /// </summary>
        public bool GetStepperStatus(out bool busy, out UInt16 stepsCompleted, out UInt16 stepsRemaining)
        {
            byte[] receivedData = Telemetry(TelemtryAddress.StepperStatus);
            if (receivedData.Length != 5)
            {
                busy = false;
                stepsCompleted = 0;
                stepsRemaining = 0;
                return false;
            }

            busy = receivedData[0] != 0;
            stepsCompleted = BitConverter.ToUInt16(receivedData, 1);
            stepsRemaining = BitConverter.ToUInt16(receivedData, 3);
            return true;
        }

        /// <summary>
        /// Requires 8 bytes, holding four signed 16-bit positions.
        /// </summary>
        public bool GetEncoderPositions(out Int16[] encoderPositons)
        {
            byte[] receivedData = Telemetry(TelemtryAddress.EncoderPositions);
            encoderPositons = new Int16[4];
            if (receivedData.Length != 8)
                return false;

            for (int i = 0; i < encoderPositons.Length; i++)
                encoderPositons[i] = BitConverter.ToInt16(receivedData, i * 2);

            return true;
        }

        /// <summary>
        /// The request carries a 4-byte address and a 16-bit word count. The reply must hold that
        /// many 4-byte words, which are written into data starting at offset; data must already be
        /// large enough.
        /// </summary>
        public bool GetFwRegister(UInt32 address, UInt32[] data, int offset = 0, int count = -1)
        {
            List<byte> tmpBuffer = new List<byte>();

            if (count < 0)
                count = data.Length - offset;
            tmpBuffer.AddRange(BitConverter.GetBytes(address));
            tmpBuffer.AddRange(BitConverter.GetBytes((UInt16)(count)));
            byte[] receivedData = Telemetry(TelemtryAddress.FwRegister, tmpBuffer.ToArray());
            if ((receivedData.Length / 4) != count)
                return false;

            for (int i = 0; i < count; i++)
                data[i + offset] = BitConverter.ToUInt32(receivedData, i * 4);

            return true;
        }

        /// <summary>
        /// Uses the same request layout as GetFwRegister. The reply must be exactly count bytes,
        /// and those bytes are copied into data at offset.
        /// </summary>
        public bool GetNvm(UInt32 address, byte[] data, int offset = 0, int count = -1)
        {
            List<byte> tmpBuffer = new List<byte>();

            if (count < 0)
                count = data.Length - offset;
            tmpBuffer.AddRange(BitConverter.GetBytes(address));
            tmpBuffer.AddRange(BitConverter.GetBytes((UInt16)(count)));
            byte[] receivedData = Telemetry(TelemtryAddress.Nvm, tmpBuffer.ToArray());
            if (receivedData.Length != count)
                return false;

            Array.Copy(receivedData, 0, data, offset, count);

            return true;

        }

        /// <summary>
        /// Returns the two's complement of the byte sum, so all bytes including the checksum add up
        /// to 0 modulo 256. For {0x01}, -1 &amp; 0xFF gives 0xFF, and 0x01 + 0xFF = 0x100.
        /// </summary>
        byte BootloaderChecksum(List<byte> buffer)
        {
            return (byte)(-1 * buffer.Select(x => (int)x).Sum() & 0xFF);
        }

        /// <summary>
        /// Sends the SLIP-encoded frame {0x01, 0xFF} with no header or CRC. It does not wait for a
        /// reply, so true only means the write succeeded.
        /// </summary>
        public bool BootloaderReset()
        {
            List<byte> buffer = new List<byte>();
            buffer.Add(0x01);
            buffer.Add(BootloaderChecksum(buffer));

            return SendSerialPacket(buffer.ToArray(), 0, buffer.Count);
        }

        /// <summary>
        /// The frame is 0x02, the 16-bit page number, the data bytes and the additive checksum.
        /// Success requires a reply of exactly one byte equal to ACK (0x06). NAK, any other reply
        /// or a read timeout returns false.
        /// </summary>
        public bool BootloaderSetNvm(UInt16 pageNumber, byte[] data, int offset = 0, int count = -1)
        {
            List<byte> buffer = new List<byte>();
            if (count < 0)
                count = data.Length - offset;

            buffer.Add(0x02);
            buffer.AddRange(BitConverter.GetBytes(pageNumber));
            buffer.AddRange(data.Skip(offset).Take(count));
            buffer.Add(BootloaderChecksum(buffer));

            SendSerialPacket(buffer.ToArray(), 0, buffer.Count);

            byte[] receiveBuffer = ReceiveSerialPacket();

            if ((receiveBuffer.Length != 1) || (receiveBuffer[0] != (byte)SlipEncodingBytes.ACK))
            {
                return false;
            }
            return true;

        }
    }
}
