/*
 * Loads a PSDT file, prints flash size and partition ranges, stores each type:id:text argument as
 * an item, flushes, reloads CPLG and prints each item read back, then writes CPLG to the S-record
 * file named by the second argument. The PSDT and default headers are set up before any write, and
 * WriteAllISH and TerminateISH run before ReadAllIsh.
 */
using System;
using System.Runtime.InteropServices;
using static ISH.IshController;

if (args.Length < 2)
{
    Console.WriteLine("usage: Example psdt srec type:id:text...");
    return 1;
}
IntPtr ish = OpenIsh();
Console.WriteLine($"flash size {initVirtualFlashMemory(ish):X}");
PutPSDTInMemory(ish, args[0], 0);
read_psdt_header(ish, out UInt64 version, out UInt64 active, out UInt64 size);
read_psdt(ish, type => { }, out UInt64 cs, out UInt64 ce, out UInt64 ss, out UInt64 se, out UInt64 ts, out UInt64 te, out UInt64 us, out UInt64 ue, 0);
Console.WriteLine($"PSDT {version}, active {active}, size {size:X}: CPLG {cs:X}-{ce:X} SECP {ss:X}-{se:X} TUNE {ts:X}-{te:X} UCLA {us:X}-{ue:X}");
BuildDefaultISHHeaders(ish);
foreach (string arg in args[2..])
{
    // A limit of 3 keeps later colons in the text, so "1:2:a:b" gives type 1, id 2 and text "a:b".
    string[] item = arg.Split(':', 3);
    IntPtr mem = GetMemory();
    initByteToWrite(mem, (ulong)item[2].Length);
    for (int i = 0; i < item[2].Length; i++)
    {
        // Each char is cut to its low byte.
        byte b = (byte)item[2][i];
        copyByteToBuff(mem, ref b, i);
    }
    GetCheckSum(mem, out UInt32 sum, (ulong)item[2].Length);
    Console.WriteLine($"{arg} checksum {sum}");
    WriteISH(ish, mem, UInt16.Parse(item[0]), UInt16.Parse(item[1]), (ulong)item[2].Length);
    ReleaseIshMemory(mem);
}
WriteAllISH();
TerminateISH(ish);
ReadAllIsh(ish, "CPLG");
foreach (string arg in args[2..])
{
    string[] item = arg.Split(':');
    ReadISH(ish, UInt16.Parse(item[0]), UInt16.Parse(item[1]), out IntPtr data, out UInt64 length);
    Console.WriteLine($"{item[0]}:{item[1]} read {(data == IntPtr.Zero ? "-" : Marshal.PtrToStringAnsi(data, (int)length))}");
}
Console.WriteLine($"{WriteIshToSrec(ish, args[1], "CPLG")} bytes to {args[1]}");
Close_Ish(ish);
return 0;
