/*
 * Checks library parts that need no device: the CRC-16 computed bit by bit and by table,
 * conversion of raw onboard telemetry, the indenting test log, and the marshalled sizes of record
 * structs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using NanothrusterGui;
using SoldaFen;
using Xunit;

namespace Tests
{
    public class LibraryTests
    {
        [Fact]
        public void Crc16MatchesItsCheckValueBitByBitAndByTable()
        {
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            // Both forms run on the same check string with the same polynomial and start value, so
            // an error in the table alone shows up as a mismatch.
            Assert.Equal(0x6F91, HashFunction.CalculateCrc16(check, 0, check.Length, 0x8408, false, 0xFFFF));
            Assert.Equal(0x6F91, HashFunction.CalculateCrc16(check, 0, check.Length, HashFunction.GenerateCrc16LookupTable(0x8408, false), false, 0xFFFF));
        }

        [Fact]
        public void ConvertOnboardTlmGivesEngineeringUnits()
        {
            var raw = new UInt16[32];
            // 819 is exactly a fifth of 4095, so all three channels get the same 0.2 reading.
            raw[3] = 819; // P28V: 0.2 of full scale x 11 x 5 V
            raw[4] = 819; // 3V3C: 1 V over 50 x 0.1 ohm
            raw[7] = 819; // MCUT: 2500 ohm against 10 kohm, beta 3936
            double[] converted = new ControlUnitCommsInterface().ConvertOnboardTlm(raw);
            Assert.Equal(11.0, converted[3], 6);
            Assert.Equal(200.0, converted[4], 6);
            Assert.Equal(59.98, converted[7], 2);
        }

        [Fact]
        public void TestLogIndentsLinesAndContinuesUnendedWrites()
        {
            // No listener is attached yet, so this text must not reach the list.
            TestLog.Write("no listener");
            var received = new List<string>();
            Action<string> listener = received.Add;
            TestLog.Listeners += listener;
            TestLog.IndentLevel = 0;
            // The Write after Indent gets four spaces. WriteLine continues that unended line
            // without indent, and the false WriteLineIf sends nothing. The second Unindent must
            // leave the level at 0 rather than below, so "c" arrives unindented.
            TestLog.Indent();
            TestLog.Write("a");
            TestLog.WriteLine("b");
            TestLog.WriteLineIf(false, "hidden");
            TestLog.Unindent();
            TestLog.Unindent();
            TestLog.WriteIf(true, "c");
            TestLog.Listeners -= listener;
            Assert.Equal(new[] { "    a", "b" + Environment.NewLine, "c" }, received);
            Assert.Equal(0, TestLog.IndentLevel);
        }

        /// <summary>
        /// Most sizes match the byte counts the stub accepts for the same records: trigger config
        /// 4, switch config 2, PPU config 3, measurement config 5, and one 4-byte word per table
        /// entry.
        /// </summary>
        [Theory]
        [InlineData(typeof(HNnanoThruster_Tlmtry_struct), 122)]
        [InlineData(typeof(HNnanoThruster_TrigTableStr), 4)]
        [InlineData(typeof(HNnanoThruster_TrigConfStr), 4)]
        [InlineData(typeof(HNnanoThruster_SwitchTableStr), 4)]
        [InlineData(typeof(HNnanoThruster_SwitchConfStr), 2)]
        [InlineData(typeof(HNnanoThruster_PpuConfigStr), 3)]
        [InlineData(typeof(HNnanoThruster_MeasurementConfStr), 5)]
        public void RecordTypesAreAsLongAsTheirRecords(Type type, int size)
        {
            Assert.Equal(size, Marshal.SizeOf(type));
        }
    }
}
