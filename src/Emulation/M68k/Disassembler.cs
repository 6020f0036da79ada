using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DiskAnalyzer.Emulation.M68k;

/// <summary>
/// Words holds the opcode word followed by any extension words, in stream order.
/// </summary>
public readonly record struct DisassembledLine(uint Address, ushort[] Words, string Text);

/// <summary>
/// Disassembles 68000 machine code back into mnemonics.
/// Supports the integer subset: not the 68010+ extensions and none of the FPU.
/// </summary>
public static class Disassembler
{
    /// <summary>
    /// Indexed by the 4-bit condition field. Bcc replaces entries 0 and 1 with bra and bsr, and
    /// DBcc prints f as dbra.
    /// </summary>
    private static readonly string[] Conditions =
        ["t", "f", "hi", "ls", "cc", "cs", "ne", "eq", "vc", "vs", "pl", "mi", "ge", "lt", "gt", "le"];

    private sealed class Reader(byte[] bytes, uint baseAddress)
    {
        /// <summary>
        /// Byte offset into the copied code; decoding advances it, and Disassemble rewinds it after
        /// a failed decode.
        /// </summary>
        public int Position;
        /// <summary>
        /// Address of the next unread word, which PC-relative operands use as their base.
        /// </summary>
        public uint Address => baseAddress + (uint)Position;

        public ushort Word()
        {
            // Reading past the end throws the same exception as a bad address mode, so both cases
            // end up as a dc.w line.
            if (Position + 2 > bytes.Length) throw new IndexOutOfRangeException();
            var v = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(Position));
            Position += 2;
            return v;
        }

        /// <summary>
        /// C# evaluates operands left to right, so the high word is read first, which matches
        /// big-endian order.
        /// </summary>
        public uint Long() => (uint)Word() << 16 | Word();
    }

    public static List<DisassembledLine> Disassemble(ReadOnlySpan<byte> code, uint baseAddress, int maxLines = int.MaxValue)
    {
        var result = new List<DisassembledLine>();
        // The span is copied because a class field cannot hold a ReadOnlySpan.
        var r = new Reader(code.ToArray(), baseAddress);
        // The loop stops when fewer than two bytes remain, so a trailing odd byte never appears in
        // the output.
        while (r.Position + 1 < code.Length && result.Count < maxLines)
        {
            int start = r.Position;
            string text;
            try { text = Decode(r); }
            catch (IndexOutOfRangeException)
            {
                // Rewinding and reading one word makes sure a failed decode still advances exactly
                // two bytes, so the loop always progresses.
                r.Position = start;
                text = $"dc.w    ${r.Word():X4}";
            }

            // The word count comes from how far the reader moved, so it covers the opcode plus
            // every extension word consumed.
            var words = new ushort[(r.Position - start) / 2];
            for (int i = 0; i < words.Length; i++)
                words[i] = BinaryPrimitives.ReadUInt16BigEndian(code.Slice(start + i * 2));
            result.Add(new DisassembledLine(baseAddress + (uint)start, words, text));
        }
        return result;
    }

    private static string Sz(int size) => size == 1 ? ".b" : size == 2 ? ".w" : ".l";
    /// <summary>
    /// Maps the usual 2-bit size field: 0 is byte, 1 is word, 2 is long, and 3 gives -1.
    /// </summary>
    private static int SizeOf(int bits) => bits switch { 0 => 1, 1 => 2, 2 => 4, _ => -1 };
    /// <summary>
    /// Values below 10 print in decimal and others as $ hex, so 9 gives 9 and 10 gives $A.
    /// </summary>
    private static string Hex(uint v) => v < 10 ? v.ToString() : $"${v:X}";
    /// <summary>
    /// A negative value gets a leading minus on its magnitude: -16 gives -$10.
    /// </summary>
    private static string Signed(int v) => v >= 0 ? Hex((uint)v) : "-" + Hex((uint)-v);

    /// <summary>
    /// Decodes an effective address. Immediate and extension words are read in order, so the reader
    /// must be left positioned after them.
    /// </summary>
    private static string Ea(Reader r, int mode, int reg, int size)
    {
        // Modes 0 to 6 use reg as a register number, while mode 7 uses reg to pick the absolute,
        // PC-relative or immediate form.
        switch (mode)
        {
            case 0: return $"d{reg}";
            case 1: return $"a{reg}";
            case 2: return $"(a{reg})";
            case 3: return $"(a{reg})+";
            case 4: return $"-(a{reg})";
            case 5: return $"{Signed((short)r.Word())}(a{reg})";
            case 6: return Indexed(r, $"a{reg}", r.Address);
            default:
                switch (reg)
                {
                    // The word is sign-extended and then masked to 24 bits, so $8000 prints as
                    // $FF8000.w.
                    case 0: return $"${(short)r.Word() & 0xFFFFFF:X}.w";
                    case 1: return $"${r.Long():X}.l";
                    case 2:
                    {
                        // The displacement is relative to the extension word's own address, so at
                        // is taken before the read; at $1002 with displacement -4 this prints
                        // $FFE(pc).
                        var at = r.Address;
                        int d = (short)r.Word();
                        return $"${at + (uint)d:X}(pc)";
                    }
                    // As with case 2, the base is the address of the extension word, taken before
                    // Indexed reads it.
                    case 3: return Indexed(r, "pc", r.Address);
                    // A byte immediate takes a full word but only its low byte is shown; a long
                    // immediate takes two words.
                    case 4:
                        return size switch
                        {
                            1 => "#" + Hex((uint)r.Word() & 0xFF),
                            2 => "#" + Hex(r.Word()),
                            _ => "#" + Hex(r.Long())
                        };
                    // Mode 7 with reg 5 to 7 throws, so the whole instruction is shown as dc.w.
                    default: throw new IndexOutOfRangeException();
                }
        }
    }

    private static string Indexed(Reader r, string baseReg, uint at)
    {
        // In the brief extension word, bit 15 picks an address or data index register, bits 12-14
        // give its number, bit 11 picks a long or word index, and the low byte is a signed
        // displacement; $8804 gives index a0.l with displacement 4.
        var ext = r.Word();
        string index = $"{((ext & 0x8000) != 0 ? 'a' : 'd')}{ext >> 12 & 7}.{((ext & 0x0800) != 0 ? 'l' : 'w')}";
        int disp = (sbyte)(ext & 0xFF);
        // For pc the displacement is folded into an absolute target; other bases print it before
        // the parentheses.
        return baseReg == "pc" ? $"${at + (uint)disp:X}(pc,{index})" : $"{Signed(disp)}({baseReg},{index})";
    }

    /// <summary>
    /// Register-list image. Pre-decrement stores use the reversed mask.
    /// </summary>
    private static string RegList(ushort mask, bool reversed)
    {
        var names = new List<string>();
        for (int i = 0; i < 16; i++)
        {
            // Normally bit 0 is d0 and bit 15 is a7. Reversed, bit 15 is d0, so mask $8000 lists
            // d0 when reversed and a7 otherwise.
            int bit = reversed ? 15 - i : i;
            if ((mask & (1 << bit)) != 0) names.Add(i < 8 ? $"d{i}" : $"a{i - 8}");
        }
        return string.Join("/", names);
    }

    /// <summary>
    /// Pads the mnemonic to eight columns before the operands; a mnemonic with no operands is
    /// returned bare.
    /// </summary>
    private static string Op(string mnemonic, string operands) =>
        operands.Length == 0 ? mnemonic : $"{mnemonic,-8}{operands}";

    private static string Decode(Reader r)
    {
        ushort op = r.Word();
        // Unrecognized encodings show the opcode as data without consuming extension words.
        string Bad() => $"dc.w    ${op:X4}";

        // Shared fields: mode is bits 3-5, reg is bits 0-2, and reg9 is bits 9-11.
        int mode = (op >> 3) & 7, reg = op & 7, reg9 = (op >> 9) & 7;
        switch (op >> 12)
        {
            case 0:
            {
                if ((op & 0x0100) != 0)
                {
                    // Bit instructions, register form; mode 1 is MOVEP.
                    string[] bits = ["btst", "bchg", "bclr", "bset"];
                    if (mode == 1)
                    {
                        int d = (short)r.Word();
                        string addr = $"{Signed(d)}(a{reg})";
                        // In bits 6-7, values 0 and 1 move memory to a register and 2 and 3 move a
                        // register to memory; odd values are long.
                        return ((op >> 6) & 3) switch
                        {
                            0 => Op("movep.w", $"{addr},d{reg9}"),
                            1 => Op("movep.l", $"{addr},d{reg9}"),
                            2 => Op("movep.w", $"d{reg9},{addr}"),
                            _ => Op("movep.l", $"d{reg9},{addr}"),
                        };
                    }
                    return Op(bits[(op >> 6) & 3], $"d{reg9},{Ea(r, mode, reg, 1)}");
                }
                // With bit 8 clear, reg9 4 is the static bit form. Its bit number is the low byte
                // of a word read before the destination's extension words.
                if (reg9 == 4)
                {
                    string[] bits = ["btst", "bchg", "bclr", "bset"];
                    int bit = r.Word() & 0xFF;
                    return Op(bits[(op >> 6) & 3], $"#{bit},{Ea(r, mode, reg, 1)}");
                }
                // Indexed by bits 9-11; slot 4 was handled above, and slots 4 and 7 fall to data.
                string[] imms = ["ori", "andi", "subi", "addi", null!, "eori", "cmpi", null!];
                if (imms[reg9] is null) return Bad();
                int isz = (op >> 6) & 3;
                // Low six bits $3C mean an immediate destination, which for ori, andi and eori
                // names ccr at byte size or sr at word size.
                bool toCcr = (op & 0x3F) == 0x3C && reg9 is 0 or 1 or 5;
                if (toCcr)
                {
                    if (isz == 0) return Op(imms[reg9], "#" + Hex((uint)r.Word() & 0xFF) + ",ccr");
                    if (isz == 1) return Op(imms[reg9], "#" + Hex(r.Word()) + ",sr");
                }
                int size = SizeOf(isz);
                if (size < 0) return Bad();
                // The immediate source is decoded first because its words come before the
                // destination's extension words.
                string imm = Ea(r, 7, 4, size);
                return Op(imms[reg9] + Sz(size), $"{imm},{Ea(r, mode, reg, size)}");
            }

            case 1:
            case 2:
            case 3:
            {
                // MOVE encodes size as 1 for byte, 3 for word and 2 for long, unlike the common
                // field.
                int size = (op >> 12) switch { 1 => 1, 3 => 2, _ => 4 };
                string src = Ea(r, mode, reg, size);
                // The destination keeps its mode in bits 6-8 and its register in bits 9-11, the
                // reverse of the source's placement.
                int dmode = (op >> 6) & 7;
                if (dmode == 1) return Op("movea" + Sz(size), $"{src},a{reg9}");
                return Op("move" + Sz(size), $"{src},{Ea(r, dmode, reg9, size)}");
            }

            case 4: return Line4(r, op, mode, reg, reg9);

            case 5:
            {
                int opmode = (op >> 6) & 3;
                // Size field 3 selects Scc or DBcc; the other values are addq and subq.
                if (opmode == 3)
                {
                    string cc = Conditions[(op >> 8) & 15];
                    if (mode == 1)
                    {
                        // The target is the displacement word's address plus its signed value.
                        uint at = r.Address;
                        int d = (short)r.Word();
                        return Op("db" + (cc == "f" ? "ra" : cc), $"d{reg},${at + (uint)d:X}");
                    }
                    return Op("s" + cc, Ea(r, mode, reg, 1));
                }
                // A quick-value field of 0 encodes 8.
                int q = reg9 == 0 ? 8 : reg9;
                int size = SizeOf(opmode);
                return Op(((op & 0x0100) != 0 ? "subq" : "addq") + Sz(size), $"#{q},{Ea(r, mode, reg, size)}");
            }

            case 6:
            {
                // The base is the address after the opcode word, so $6004 at $1000 targets $1006.
                // A zero byte displacement means a 16-bit displacement word follows.
                uint at = r.Address;
                int disp = (sbyte)(op & 0xFF);
                string suffix = ".s";
                if (disp == 0) { disp = (short)r.Word(); suffix = ".w"; }
                string mn = ((op >> 8) & 15) switch { 0 => "bra", 1 => "bsr", int c => "b" + Conditions[c] };
                return Op(mn + suffix, $"${at + (uint)disp:X}");
            }

            case 7:
                // moveq needs bit 8 clear; the byte is sign-extended, so $FF gives #-1.
                return (op & 0x0100) == 0 ? Op("moveq", $"#{Signed((sbyte)(op & 0xFF))},d{reg9}") : Bad();

            case 8:
            case 12:
            {
                bool mul = op >> 12 == 12;
                int opmode = (op >> 6) & 7;
                if (opmode == 3) return Op(mul ? "mulu.w" : "divu.w", $"{Ea(r, mode, reg, 2)},d{reg9}");
                if (opmode == 7) return Op(mul ? "muls.w" : "divs.w", $"{Ea(r, mode, reg, 2)},d{reg9}");
                if (opmode == 4 && mode <= 1)
                    return Op(mul ? "abcd" : "sbcd", mode == 0 ? $"d{reg},d{reg9}" : $"-(a{reg}),-(a{reg9})");
                if (mul && opmode == 5 && mode == 0) return Op("exg", $"d{reg9},d{reg}");
                if (mul && opmode == 5 && mode == 1) return Op("exg", $"a{reg9},a{reg}");
                if (mul && opmode == 6 && mode == 1) return Op("exg", $"d{reg9},a{reg}");
                // Opmodes 5 and 6 with register modes that exg did not match have no encoding
                // here.
                if (opmode is 5 or 6 && mode <= 1) return Bad();
                int size = SizeOf(opmode & 3);
                string name = (mul ? "and" : "or") + Sz(size);
                // Opmodes 4-6 make the data register the source and the effective address the
                // destination; opmodes 0-2 do the reverse.
                return opmode >= 4 ? Op(name, $"d{reg9},{Ea(r, mode, reg, size)}") : Op(name, $"{Ea(r, mode, reg, size)},d{reg9}");
            }

            case 9:
            case 13:
            {
                string name = op >> 12 == 13 ? "add" : "sub";
                int opmode = (op >> 6) & 7;
                // Opmodes 3 and 7 are the word and long address-register forms.
                if (opmode is 3 or 7)
                {
                    int size = opmode == 3 ? 2 : 4;
                    return Op(name + "a" + Sz(size), $"{Ea(r, mode, reg, size)},a{reg9}");
                }
                int s = SizeOf(opmode & 3);
                // Register modes with opmodes 4-6 mean addx or subx rather than add or sub.
                if (opmode >= 4 && mode <= 1)
                    return Op(name + "x" + Sz(s), mode == 0 ? $"d{reg},d{reg9}" : $"-(a{reg}),-(a{reg9})");
                return opmode >= 4 ? Op(name + Sz(s), $"d{reg9},{Ea(r, mode, reg, s)}") : Op(name + Sz(s), $"{Ea(r, mode, reg, s)},d{reg9}");
            }

            case 10: return Op("dc.w", $"${op:X4}  ; line A");

            case 11:
            {
                int opmode = (op >> 6) & 7;
                if (opmode is 3 or 7)
                {
                    int size = opmode == 3 ? 2 : 4;
                    return Op("cmpa" + Sz(size), $"{Ea(r, mode, reg, size)},a{reg9}");
                }
                int s = SizeOf(opmode & 3);
                if (opmode < 4) return Op("cmp" + Sz(s), $"{Ea(r, mode, reg, s)},d{reg9}");
                // With opmodes 4-6, mode 1 is cmpm and every other mode is eor.
                return mode == 1 ? Op("cmpm" + Sz(s), $"(a{reg})+,(a{reg9})+") : Op("eor" + Sz(s), $"d{reg9},{Ea(r, mode, reg, s)}");
            }

            case 14:
            {
                string[] shifts = ["as", "ls", "rox", "ro"];
                string dir = (op & 0x0100) != 0 ? "l" : "r";
                // Size field 3 is the one-bit memory form, whose shift type sits in bits 9-10
                // instead of bits 3-4.
                if (((op >> 6) & 3) == 3)
                {
                    // Memory shift by one: one word operand.
                    if ((op & 0x0800) != 0) return Bad();
                    return Op(shifts[(op >> 9) & 3] + dir + ".w", Ea(r, mode, reg, 2));
                }
                int size = SizeOf((op >> 6) & 3);
                // Bit 5 picks a register count; otherwise the count is immediate, where 0 means 8.
                string q = (op & 0x20) == 0 ? $"#{(reg9 == 0 ? 8 : reg9)}" : $"d{reg9}";
                return Op(shifts[(op >> 3) & 3] + dir + Sz(size), $"{q},d{reg}");
            }

            default:
                return Op("dc.w", $"${op:X4}  ; line F");
        }
    }

    private static string Line4(Reader r, ushort op, int mode, int reg, int reg9)
    {
        string Bad() => $"dc.w    ${op:X4}";
        // Bits 6-8 equal to 7 mark lea and equal to 6 mark chk whatever bits 9-11 hold, so these
        // are tested before the group switch.
        if ((op & 0x01C0) == 0x01C0) return Op("lea", $"{Ea(r, mode, reg, 4)},a{reg9}");
        if ((op & 0x01C0) == 0x0180) return Op("chk.w", $"{Ea(r, mode, reg, 2)},d{reg9}");

        // These status-register moves use size value 3 and are picked out before size-based
        // decoding.
        switch (op & 0x0FC0)
        {
            case 0x00C0: return Op("move", $"sr,{Ea(r, mode, reg, 2)}");
            case 0x04C0: return Op("move", $"{Ea(r, mode, reg, 2)},ccr");
            case 0x06C0: return Op("move", $"{Ea(r, mode, reg, 2)},sr");
        }

        int sz = (op >> 6) & 3;
        // Bits 8-11 select the group; size value 3 is data for negx, clr, neg and not.
        switch ((op >> 8) & 15)
        {
            case 0:
                return sz != 3 ? Op("negx" + Sz(SizeOf(sz)), Ea(r, mode, reg, SizeOf(sz))) : Bad();
            case 2:
                return sz != 3 ? Op("clr" + Sz(SizeOf(sz)), Ea(r, mode, reg, SizeOf(sz))) : Bad();
            case 4:
                return sz != 3 ? Op("neg" + Sz(SizeOf(sz)), Ea(r, mode, reg, SizeOf(sz))) : Bad();
            case 6:
                return sz != 3 ? Op("not" + Sz(SizeOf(sz)), Ea(r, mode, reg, SizeOf(sz))) : Bad();
            case 8:
                switch (sz)
                {
                    case 0: return Op("nbcd", Ea(r, mode, reg, 1));
                    case 1: return mode == 0 ? Op("swap", $"d{reg}") : Op("pea", Ea(r, mode, reg, 4));
                    // Mode 0 means ext; other modes are movem from registers to memory.
                    case 2: return (mode == 0 ? Op("ext.w", $"d{reg}") : MoveM(r, op, mode, reg, false));
                    case 3: return mode == 0 ? Op("ext.l", $"d{reg}") : MoveM(r, op, mode, reg, false);
                }
                break;
            case 10:
                // $4AFC is tested first because it would otherwise decode as tas.
                return op == 0x4AFC ? "illegal" : sz == 3 ? Op("tas", Ea(r, mode, reg, 1)) : Op("tst" + Sz(SizeOf(sz)), Ea(r, mode, reg, SizeOf(sz)));
            case 12:
                // Memory-to-register movem needs bit 7 set.
                return (op & 0x0080) != 0 ? MoveM(r, op, mode, reg, true) : Bad();
            case 14:
                if ((op & 0x00C0) == 0x0080) return Op("jsr", Ea(r, mode, reg, 4));
                if ((op & 0x00C0) == 0x00C0) return Op("jmp", Ea(r, mode, reg, 4));
                switch (op & 0xFFF8)
                {
                    // Trap numbers 0-15 span two groups of eight opcodes, so both masked values
                    // map to trap.
                    case 0x4E40: case 0x4E48: return Op("trap", $"#{op & 15}");
                    case 0x4E50: return Op("link", $"a{reg},#{Signed((short)r.Word())}");
                    case 0x4E58: return Op("unlk", $"a{reg}");
                    case 0x4E60: return Op("move", $"a{reg},usp");
                    case 0x4E68: return Op("move", $"usp,a{reg}");
                }
                return op switch
                {
                    0x4E70 => "reset",
                    0x4E71 => "nop",
                    0x4E72 => Op("stop", "#" + Hex(r.Word())),
                    0x4E73 => "rte",
                    0x4E75 => "rts",
                    0x4E76 => "trapv",
                    0x4E77 => "rtr",
                    _ => Bad()
                };
        }
        // Groups of bits 8-11 that are not handled above end as data.
        return Bad();
    }

    private static string MoveM(Reader r, ushort op, int mode, int reg, bool toRegisters)
    {
        // Bit 6 chooses long transfers over word transfers.
        int size = (op & 0x40) != 0 ? 4 : 2;
        // Pre-decrement addressing reverses the mask.
        string list = RegList(r.Word(), !toRegisters && mode == 4);
        // The mask word comes before the address's extension words, so it is read first.
        string ea = Ea(r, mode, reg, size);
        return toRegisters ? Op("movem" + Sz(size), $"{ea},{list}") : Op("movem" + Sz(size), $"{list},{ea}");
    }

    /// <summary>Lines of a disassembly with their addresses and raw encodings.</summary>
    public static string Listing(IEnumerable<DisassembledLine> lines)
    {
        var b = new StringBuilder();
        foreach (var line in lines)
        {
            string words = string.Join(" ", line.Words.Select(w => w.ToString("X4")));
            // The address is six hex digits, and the raw words are padded to 30 columns so the
            // mnemonics line up.
            b.Append(line.Address.ToString("X6")).Append("  ").Append(words.PadRight(30)).Append(line.Text).Append('\n');
        }
        return b.ToString();
    }
}
