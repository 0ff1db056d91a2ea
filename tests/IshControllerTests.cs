/*
 * xUnit tests of the ISH controller's static API: buffers and checksums, item replace and read,
 * virtual flash, PSDT parsing, header versions, per-partition flush and reload, codeplug import
 * and S-record export. Open needs psdt.txt in the working directory. The flash tests read items
 * back after WriteAllISH, TerminateISH and ReadAllIsh for the partition holding them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using static ISH.IshController;

namespace ISH;

public class IshControllerTests
{
    private static IntPtr Open()
    {
        IntPtr ish = OpenIsh();
        PutPSDTInMemory(ish, "psdt.txt", 0);
        BuildDefaultISHHeaders(ish);
        return ish;
    }

    /// <summary>
    /// Copies one byte per char, so chars above 0xFF lose their high bits.
    /// </summary>
    private static IntPtr Buffer(string text)
    {
        IntPtr mem = GetMemory();
        initByteToWrite(mem, (ulong)text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            byte b = (byte)text[i];
            copyByteToBuff(mem, ref b, i);
        }
        return mem;
    }

    /// <summary>
    /// Every item goes under id 1, which Read also uses.
    /// </summary>
    private static void Write(IntPtr ish, UInt16 type, string text)
    {
        IntPtr mem = Buffer(text);
        WriteISH(ish, mem, type, 1, (ulong)text.Length);
        ReleaseIshMemory(mem);
    }

    private static string Read(IntPtr ish, UInt16 type)
    {
        ReadISH(ish, type, 1, out IntPtr data, out UInt64 size);
        return data == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(data, (int)size);
    }

    /// <summary>
    /// Reads the four bytes at address as an int, so an erased word reads -1.
    /// </summary>
    private static int Word(IntPtr ish, UInt32 address)
    {
        readVirtualFlashMemory(ish, address, address + 4, out IntPtr p);
        return Marshal.ReadInt32(p);
    }

    [Fact]
    public void LoadPutsPlatformFolderFirstOnPath()
    {
        ReleaseIshMemory(GetMemory());
        // The GetMemory and ReleaseIshMemory calls come before PATH is read; PATH must then start
        // with the 32Bit or 64Bit folder, chosen by process bitness, and a separator.
        string folder = Path.Combine(AppContext.BaseDirectory, (Environment.Is64BitProcess ? "64" : "32") + "Bit\\");
        Assert.StartsWith(folder + Path.PathSeparator, Environment.GetEnvironmentVariable("PATH"));
    }

    [Fact]
    public void BufferAndChecksum()
    {
        IntPtr mem = Buffer("ab");
        Assert.Equal("ab", Marshal.PtrToStringAnsi(GetIshMemoryData(mem), 2));
        // 0x61 + 0x62 = 0xC3 for "ab"; asking for 3 bytes of a 2-byte buffer gives false with sum
        // 0.
        Assert.Equal((true, 0xC3u), (GetCheckSum(mem, out UInt32 sum, 2), sum));
        Assert.Equal((false, 0u), (GetCheckSum(mem, out sum, 3), sum));
    }

    [Fact]
    public void ItemWrittenReplacedAndRead()
    {
        IntPtr ish = OpenIsh();
        Write(ish, 1, "first");
        Write(ish, 1, "second");
        ReadISH(ish, 2, 1, out IntPtr data, out UInt64 size);
        // The second write replaces the first, and an unwritten type reads as a zero pointer with
        // length 0.
        Assert.Equal(("second", IntPtr.Zero, 0ul), (Read(ish, 1), data, size));
        Close_Ish(ish);
    }

    [Fact]
    public void VirtualFlash()
    {
        IntPtr ish = OpenIsh();
        Assert.Equal(0x100000u, initVirtualFlashMemory(ish));
        initDefaultISHHeaderPartition(ish, 0x10);
        EraseVirtualFlashMemory(ish, 0x10, 0x14);
        // The flash is 0x100000 bytes, so a range ending at 0x100001 yields a zero pointer.
        readVirtualFlashMemory(ish, 0xFFFF0, 0x100001, out IntPtr p);
        Assert.Equal((-1, IntPtr.Zero), (Word(ish, 0x10), p));
    }

    [Fact]
    public void Psdt()
    {
        IntPtr ish = Open();
        read_psdt_header(ish, out UInt64 version, out UInt64 active, out UInt64 size);
        Assert.Equal((1ul, 1ul, 0x100000ul), (version, active, size));
        int types = 0;
        read_psdt(ish, t => types++, out UInt64 cs, out UInt64 ce, out UInt64 ss, out UInt64 se, out UInt64 ts, out UInt64 te, out UInt64 us, out UInt64 ue, 0x8000000);
        // Base 0x8000000 shifts every range up; get_psdt_location below reports SECP unshifted.
        Assert.Equal((0x8001000ul, 0x8009000ul, 0x8009000ul, 0x800A000ul, 0x800A000ul, 0x800B000ul, 0x800B000ul, 0x800C000ul), (cs, ce, ss, se, ts, te, us, ue));
        read_partition(ish, t => types++, out cs, out ce, "NONE", 0);
        // Both callbacks share the counter; an unknown name leaves both bounds 0.
        Assert.Equal((0x6F, 0ul, 0ul), (types, cs, ce));
        Assert.Equal((true, 0x9000u, 0xA000u), (get_psdt_location(ish, "SECP", out UInt32 start, out UInt32 end), start, end));
        Assert.False(get_psdt_location(ish, "NONE", out start, out end));
        Assert.Equal((true, false), (is_in_section(ish, 0x40, "SECP"), is_in_section(ish, 0x50, "SECP")));
    }

    [Fact]
    public void Headers()
    {
        IntPtr ish = Open();
        read_partition(ish, t => { }, out UInt64 cs, out _, "CPLG", 0x8000000);
        SetBlockISHVersion(ish, cs, 0x8000000, 7);
        // CPLG starts at 0x8001000, so with base 0x8000000 its header word at 0x1000 becomes 7
        // while 0xB000 keeps 1.
        Assert.Equal((7, 1), (Word(ish, 0x1000), Word(ish, 0xB000)));
        EraseCodeplugVirtualMemory(ish);
        // The CPLG header is erased to all ones; the SECP header at 0x9000 keeps 1.
        Assert.Equal((-1, 1), (Word(ish, 0x1000), Word(ish, 0x9000)));
    }

    [Fact]
    public void ItemsToFlashAndBack()
    {
        IntPtr ish = Open();
        Write(ish, 1, "hello");
        Write(ish, 0x40, "secure");
        Write(ish, 0, "nowhere");
        Write(ish, 0x60, new string('x', 0x1000));
        WriteAllISH();
        Assert.Equal((false, true), (TerminateISH(IntPtr.Zero), TerminateISH(ish)));
        ReadAllIsh(ish, "CPLG");
        // Type 0x40 needs the SECP reload to come back.
        Assert.Equal(("hello", null), (Read(ish, 1), Read(ish, 0x40)));
        ReadAllIsh(ish, "SECP");
        Assert.Equal(("secure", null, 0), (Read(ish, 0x40), Read(ish, 0), Word(ish, 0xB004)));
    }

    [Fact]
    public void CodeplugFile()
    {
        IntPtr ish = Open();
        File.WriteAllBytes("block", Convert.FromHexString("0300000001000000020001000200000041420300010000000000"));
        PutCodeplugInMemory(ish, "block", "CPLG", 9);
        ReadAllIsh(ish, "CPLG");
        Assert.Equal((9, "AB", null), (Word(ish, 0x1000), Read(ish, 2), Read(ish, 3)));
    }

    [Fact]
    public void Srec()
    {
        IntPtr ish = Open();
        Assert.Equal(0x1000, WriteIshToSrec(ish, "out.srec", "UCLA"));
        string[] lines = File.ReadAllLines("out.srec");
        Assert.Equal("S3250000B0000100000000000000" + new string('F', 48) + "41", lines[0]);
        // Each S3 line holds 0x25 bytes: 4 address, 32 data and 1 checksum, so 0x1000 bytes fill
        // 128 lines and the S7 record follows at index 128.
        Assert.Equal("S70500000000FA", lines[128]);
        Assert.Equal(-1, WriteIshToSrec(ish, "out.srec", "NONE"));
    }
}
