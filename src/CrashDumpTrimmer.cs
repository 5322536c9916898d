using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelteVia.Services;

// Reduces a minidump to the streams needed to read a crash: threads with their
// stacks and contexts, modules, unloaded modules, the exception, system info and
// a few small self-contained streams. Everything else is dropped.
//
// The streams are rewritten back to back, each 8-byte aligned, and a memory
// list is rebuilt that covers only the copied thread stacks.
public static class CrashDumpTrimmer
{
    // Minidump stream types.
    private const uint ThreadList = 3;
    private const uint ModuleList = 4;
    private const uint MemoryList = 5;
    private const uint Exception = 6;
    private const uint SystemInfo = 7;
    private const uint UnloadedModuleList = 14;

    // Dump type flags cleared in the output header.
    private const ulong DroppedFlags = 0x52347;

    // Streams that hold no references elsewhere in the dump; copied as they are.
    private static readonly HashSet<uint> SelfContained =
    [
        13,
        15,
        16,
        17,
        21,
        22,
    ];

    private const int HeaderSize = 32;
    private const int DirectoryEntrySize = 12;
    private const int ThreadSize = 48;
    private const int ModuleSize = 108;
    private const int MaxStringBytes = 64 * 1024;

    public static byte[] Trim(byte[] dump)
    {
        // The file must hold a full 32-byte header and begin with the "MDMP" signature.
        if (dump.Length < HeaderSize || U32(dump, 0) != 0x504D444D) // "MDMP"
            throw new InvalidDataException("Not a minidump");

        // Each 12-byte directory entry holds type, size and RVA. An entry beyond the buffer throws
        // from the span read rather than as InvalidDataException.
        int streams = (int)U32(dump, 8);
        int directoryRva = (int)U32(dump, 12);
        var sources = new List<(uint Type, int Size, int Rva)>();
        for (int i = 0; i < streams; i++)
        {
            int at = directoryRva + i * DirectoryEntrySize;
            sources.Add((U32(dump, at), (int)U32(dump, at + 4), (int)U32(dump, at + 8)));
        }

        // A memory list is rebuilt below from the stacks of the thread list.
        var kept = sources.Where(s => SelfContained.Contains(s.Type) ||
                                      s.Type is ThreadList or ModuleList or Exception or SystemInfo or UnloadedModuleList).ToList();
        // A memory list is written only when there is a thread list, because its regions come only
        // from thread stacks.
        bool writesMemoryList = kept.Any(s => s.Type == ThreadList);
        int outputStreams = kept.Count + (writesMemoryList ? 1 : 0);
        // Header and directory space is reserved first, zero-filled, so that stream data starts
        // after it. The count includes the added memory list.
        var output = new Output(HeaderSize + outputStreams * DirectoryEntrySize);
        var directory = new List<(uint Type, int Size, int Rva)>();
        var memoryRegions = new List<(ulong Address, int Length, int NewRva)>();
        foreach (var (type, size, rva) in kept)
        {
            switch (type)
            {
                case ThreadList:
                {
                    int count = (int)U32(dump, rva);
                    // A copy of the list is edited in place. Each stack RVA and context RVA is
                    // rewritten to point into the output.
                    byte[] section = Slice(dump, rva, 4 + count * ThreadSize);
                    for (int t = 0; t < count; t++)
                    {
                        int entry = 4 + t * ThreadSize;
                        // Offsets inside a 48-byte thread entry: +24 is the stack start address,
                        // +32 the stack size, +36 the stack RVA and +40 the context location.
                        int stackSize = (int)U32(section, entry + 32);
                        int stackRva = output.Append(Slice(dump, (int)U32(section, entry + 36), stackSize));
                        W32(section, entry + 36, (uint)stackRva);
                        // The region keeps the stack's original address but uses its new RVA.
                        memoryRegions.Add((U64(section, entry + 24), stackSize, stackRva));

                        CopyLocation(dump, output, section, entry + 40);
                    }
                    // The list is appended after its stacks and contexts, so it sits after the
                    // data it points to.
                    directory.Add((type, section.Length, output.Append(section)));
                    break;
                }
                case ModuleList:
                {
                    int count = (int)U32(dump, rva);
                    byte[] section = Slice(dump, rva, 4 + count * ModuleSize);
                    for (int m = 0; m < count; m++)
                    {
                        int entry = 4 + m * ModuleSize;
                        // The module name RVA is at +20 in each 108-byte entry.
                        CopyString(dump, output, section, entry + 20);
                        CopyLocation(dump, output, section, entry + 76); // CodeView record
                        CopyLocation(dump, output, section, entry + 84); // misc record
                    }
                    directory.Add((type, section.Length, output.Append(section)));
                    break;
                }
                case UnloadedModuleList:
                {
                    // Header size and entry size are read from the stream itself, so the per-entry
                    // offset does not depend on a fixed layout.
                    int header = (int)U32(dump, rva);
                    int entrySize = (int)U32(dump, rva + 4);
                    int count = (int)U32(dump, rva + 8);
                    byte[] section = Slice(dump, rva, header + count * entrySize);
                    for (int m = 0; m < count; m++)
                        CopyString(dump, output, section, header + m * entrySize + 20);
                    directory.Add((type, section.Length, output.Append(section)));
                    break;
                }
                case Exception:
                {
                    byte[] section = Slice(dump, rva, size);
                    // The exception's thread-context location is at offset 160.
                    CopyLocation(dump, output, section, 160); // thread context
                    directory.Add((type, section.Length, output.Append(section)));
                    break;
                }
                case SystemInfo:
                {
                    byte[] section = Slice(dump, rva, size);
                    CopyString(dump, output, section, 24); // CSD version
                    directory.Add((type, section.Length, output.Append(section)));
                    break;
                }
                default:
                    // Self-contained streams are copied byte for byte, with no references to fix.
                    directory.Add((type, size, output.Append(Slice(dump, rva, size))));
                    break;
            }
        }

        // Memory list over the copied stacks: 32-bit count, then
        // {Address, Size, Rva} descriptors of 16 bytes each.
        if (writesMemoryList)
        {
            // 16 bytes per region after a 4-byte count. Three stacks take 4 + 48 = 52 bytes.
            byte[] memory = new byte[4 + memoryRegions.Count * 16];
            W32(memory, 0, (uint)memoryRegions.Count);
            for (int i = 0; i < memoryRegions.Count; i++)
            {
                BinaryPrimitives.WriteUInt64LittleEndian(memory.AsSpan(4 + i * 16), memoryRegions[i].Address);
                W32(memory, 4 + i * 16 + 8, (uint)memoryRegions[i].Length);
                W32(memory, 4 + i * 16 + 12, (uint)memoryRegions[i].NewRva);
            }
            directory.Add((MemoryList, memory.Length, output.Append(memory)));
        }

        var result = output.ToArray();
        // The original header is kept except for the stream count, the directory RVA and the flags
        // written below.
        dump.AsSpan(0, HeaderSize).CopyTo(result.AsSpan());
        W32(result, 8, (uint)directory.Count);
        // The directory is placed directly after the 32-byte header.
        W32(result, 12, (uint)HeaderSize);
        // Clear the dump type flags for content that is no longer included.
        BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(24), U64(dump, 24) & ~DroppedFlags);
        for (int i = 0; i < directory.Count; i++)
        {
            int entry = HeaderSize + i * DirectoryEntrySize;
            W32(result, entry, directory[i].Type);
            W32(result, entry + 4, (uint)directory[i].Size);
            W32(result, entry + 8, (uint)directory[i].Rva);
        }
        return result;
    }

    // A {Size, Rva} location: the data it points at is copied into the output.
    private static void CopyLocation(byte[] dump, Output output, byte[] owner, int at)
    {
        int size = (int)U32(owner, at);
        // An empty location is skipped and its RVA is left as it was.
        if (size == 0) return;
        W32(owner, at + 4, (uint)output.Append(Slice(dump, (int)U32(owner, at + 4), size)));
    }

    // A length-prefixed UTF-16 string, copied with room for its null terminator.
    private static void CopyString(byte[] dump, Output output, byte[] owner, int at)
    {
        int rva = (int)U32(owner, at);
        // An RVA of 0 means there is no string.
        if (rva == 0) return;
        int length = (int)U32(dump, rva);
        // The cap keeps a corrupt length from forcing a huge allocation.
        if (length > MaxStringBytes)
            throw new InvalidDataException("Minidump string too long");
        // The length excludes the terminator. Two zero bytes follow the text, so a length of 10
        // gives 16 bytes.
        byte[] copy = new byte[4 + length + 2];
        Slice(dump, rva, 4 + length).CopyTo(copy, 0);
        W32(owner, at, (uint)output.Append(copy));
    }

    private static byte[] Slice(byte[] dump, int rva, int size)
    {
        // The sum is checked as long, so a large RVA plus size cannot wrap past the check.
        if (rva < 0 || size < 0 || (long)rva + size > dump.Length)
            throw new InvalidDataException("Minidump reference out of range");
        return dump.AsSpan(rva, size).ToArray();
    }

    // Little-endian reads and writes, the byte order of a minidump.
    private static uint U32(byte[] data, int at) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
    private static ulong U64(byte[] data, int at) => BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(at));
    private static void W32(byte[] data, int at, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(at), value);

    // The output being built; every appended part starts 8-byte aligned and
    // the padding reads as zero.
    private sealed class Output
    {
        private readonly List<byte[]> _parts;
        private int _length;

        public Output(int reserved)
        {
            _parts = [new byte[reserved]];
            _length = reserved;
        }

        public int Append(byte[] data)
        {
            // Pads up to the next multiple of 8. With a length of 45, the pad is 3 and the part
            // starts at 48.
            int pad = (8 - _length % 8) % 8;
            if (pad > 0) _parts.Add(new byte[pad]);
            int rva = _length + pad;
            _parts.Add(data);
            _length = rva + data.Length;
            return rva;
        }

        public byte[] ToArray()
        {
            byte[] result = new byte[_length];
            int at = 0;
            foreach (byte[] part in _parts)
            {
                part.CopyTo(result, at);
                at += part.Length;
            }
            return result;
        }
    }
}
