/*
 * Declares the fixed binary layouts used for thruster data: telemetry snapshots, status and
 * counter blocks, and the trigger, switch, power-unit and measurement configuration. Pack = 1
 * removes all padding, so each struct's marshaled size is the plain sum of its field sizes, and
 * field order is byte order. HNnanoThruster_Tlmtry_struct nests most of the status and counter
 * blocks into one record. HNnanoThruster_FireFullConfig_struct bundles the configuration blocks
 * with their tables.
 */
using System;
using System.Runtime.InteropServices;

namespace NanothrusterGui
{
    /// <summary>
    /// Four signed 16-bit positions, 8 bytes in all, so each value can be negative.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_EncoderPosition_struct
    {
        public Int16 encoderPosition1;
        public Int16 encoderPosition2;
        public Int16 encoderPosition3;
        public Int16 encoderPosition4;
    }

    /// <summary>
    /// Each table sits beside its own byte count, and nothing here ties that count to the array
    /// length; a byte count tops out at 255.
    /// </summary>
    public struct HNnanoThruster_FireFullConfig_struct
    {
        public byte triggerTableNumberElements;
        public HNnanoThruster_TrigTableStr[] triggerTable;
        public HNnanoThruster_TrigConfStr triggerConfig;

        public byte switchTableNumberElements;
        public HNnanoThruster_SwitchTableStr[] switchTable;
        public HNnanoThruster_SwitchConfStr switchConfig;

        public HNnanoThruster_PpuConfigStr ppuConfig;
        public HNnanoThruster_MeasurementConfStr measurementsConfig;
    }


    /// <summary>
    /// Takes 5 bytes, with pulseThreshold at offset 1 because packing leaves no gap after
    /// controlBits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_MeasurementConfStr
    {
        public byte controlBits;
        public UInt16 pulseThreshold;
        public byte sampleRate;
        public byte captureSelect;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_MeasurementStatus_struct
    {
        public byte busy;
        public ushort numElementsRaw;
        public ushort numElementsStats;
    };

    /// <summary>
    /// SizeConst fixes the inline array at 32 words, which is 64 bytes of the record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_OnboardTelemetry_struct
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public UInt16[] onboardTlm; // Raw ADC words, see ConvertOnboardTlm
    }

    /// <summary>
    /// Takes 20 bytes, and each per-thruster count here is 32 bits wide, unlike the 16-bit counts
    /// in HNnanoThruster_TriggerCounters_struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_PersistentTriggerCounters_struct
    {
        public UInt32 totalTriggerCount;
        public UInt32 thruster1Count;
        public UInt32 thruster2Count;
        public UInt32 thruster3Count;
        public UInt32 thruster4Count;
    }
    /// <summary>
    /// Takes 3 bytes, with dcdcVoltage starting at offset 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_PPU_Status_struct
    {
        public byte overCurrent;
        public UInt16 dcdcVoltage;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_PpuConfigStr
    {
        public byte controlBits;
        public UInt16 dcdcSetpoint;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_Runtime_struct
    {
        public UInt32 runtime;
    }

    /// <summary>
    /// Takes 11 bytes: one index byte followed by five 16-bit readings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_StatsFIFO_struct
    {
        public byte thrusterIndex;
        public UInt16 sampleCount;    // Sample count since last trigger minus discard samples
        public UInt16 peakVoltage;    // Highest voltage reading during ignition
        public UInt16 averageVoltage; // Average voltage during ignition
        public UInt16 peakCurrent;
        public UInt16 averageCurrent;   // Average Current during ignition
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_SwitchConfStr
    {
        public byte startPointer;
        public byte stopPointer;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_SwitchStatus_struct
    {
        public byte busy; // status of ongoing ignition sequence
        public byte currentPointer;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_SwitchTableStr
    {
        public UInt32 switchWord;
    }

    /// <summary>
    /// Marshaled size is 4 + 64 + 4 + 2 + 3 + 5 + 12 + 20 + 8 = 122 bytes, so resizing or
    /// reordering any nested field shifts the offset of every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_Tlmtry_struct
    {
        public HNnanoThruster_Runtime_struct runTime;
        public HNnanoThruster_OnboardTelemetry_struct onboardTlmtry;
        public HNnanoThruster_TriggerStatus_struct trigStat;
        public HNnanoThruster_SwitchStatus_struct switchStat;
        public HNnanoThruster_PPU_Status_struct ppuStat;
        public HNnanoThruster_MeasurementStatus_struct measurementsStat;
        public HNnanoThruster_TriggerCounters_struct trigCounter;
        public HNnanoThruster_PersistentTriggerCounters_struct persistTrigCounter;
        public HNnanoThruster_EncoderPosition_struct encoderPosition;
    }

    /// <summary>
    /// Takes 4 bytes; the two pointers range 0 to 255, and loops ranges up to 65535.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_TrigConfStr
    {
        public byte startPointer;
        public byte stopPointer;
        public UInt16 loops;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_TrigTableStr
    {
        public UInt32 triggerWord;
    }

    /// <summary>
    /// Takes 12 bytes; each 16-bit per-thruster count wraps after 65535, while the total is 32
    /// bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_TriggerCounters_struct
    {
        public UInt32 totalTriggerCount;     // Total number of thruster triggers
        public UInt16 thruster1Count;        // Thruster1 trigger count
        public UInt16 thruster2Count;        // Thruster2 trigger count
        public UInt16 thruster3Count;        // Thruster3 trigger count
        public UInt16 thruster4Count;        // Thruster4 trigger count
    }

    /// <summary>
    /// remainingLoops has the same 16-bit width as loops in HNnanoThruster_TrigConfStr.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HNnanoThruster_TriggerStatus_struct
    {
        public byte busy; // status of ongoing ignition sequence
        public byte currentPointer;  //position in table execution
        public UInt16 remainingLoops; // Remaining loop count of the ongoing sequence execution
    }
}
