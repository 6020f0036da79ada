/*
 * Exception type that carries a program counter value in Pc.
 */
using System;

namespace DiskAnalyzer.Emulation.M68k;

public sealed class CpuFaultException : Exception
{
    public uint Pc { get; }
}
