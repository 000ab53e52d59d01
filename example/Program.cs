// The host's part: it builds the stand-in machine, maps the NPU's register window at 0x48102000
// and RAM everywhere else, and runs the "WriteDoubleWord ADDRESS VALUE" and "ReadDoubleWord
// ADDRESS" lines of standard input as guest firmware accesses.
using System.Globalization;
using Pelvito.Renode.Core;
using Pelvito.Renode.Exceptions;
using Pelvito.Renode.Peripherals.ARM_Ethos;

// Reads access commands from standard input and sends each 32-bit access either to the NPU
// register window or to system-bus RAM, depending on its address. Each read is printed, and the
// IRQ line is reported only when it changes. If construction fails, the message is printed and the
// program exits with 1.
const ulong NpuBase = 0x48102000;

var machine = new Machine();
ARM_EthosU55 npu;
try
{
    npu = args.Length > 0 ? new ARM_EthosU55(machine, int.Parse(args[0])) : new ARM_EthosU55(machine);
}
catch(ConstructionException exception)
{
    Console.WriteLine(exception.Message);
    return 1;
}
var sysbus = machine.GetSystemBus(npu);
// Baseline IRQ state, so only a change of the line is printed later.
var irq = npu.IRQ.IsSet;

string line;
while((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if(words.Length == 0 || words[0].StartsWith('#'))
    {
        continue;
    }
    var address = Parse(words[1]);
    // Half-open range: NpuBase + Size itself falls through to RAM.
    var inNpu = address >= NpuBase && address < NpuBase + (ulong)npu.Size;
    if(words[0] == "WriteDoubleWord")
    {
        var value = (uint)Parse(words[2]);
        if(inNpu)
        {
            npu.WriteDoubleWord((long)(address - NpuBase), value);
        }
        else
        {
            // RAM holds the value in the host's byte order, matching the read path's ToUInt32.
            sysbus.WriteBytes(BitConverter.GetBytes(value), address);
        }
    }
    else if(words[0] == "ReadDoubleWord")
    {
        var value = inNpu ? npu.ReadDoubleWord((long)(address - NpuBase)) : BitConverter.ToUInt32(sysbus.ReadBytes(address, 4));
        Console.WriteLine($"0x{address:X8}: 0x{value:X8}");
    }
    else
    {
        Console.Error.WriteLine($"Unknown command: {words[0]}");
    }
    // Checked after every line that is not blank or a comment, including unknown commands.
    if(npu.IRQ.IsSet != irq)
    {
        irq = npu.IRQ.IsSet;
        Console.WriteLine($"IRQ: {(irq ? 1 : 0)}");
    }
}
return 0;

// Accepts "0x" or "0X" prefixed hex, else decimal: "0x10" and "16" both give 16.
static ulong Parse(string number)
{
    return number.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        ? ulong.Parse(number.Substring(2), NumberStyles.HexNumber)
        : ulong.Parse(number);
}
