// Stand-in for the emulator host's logging, exception and bit helpers (the host framework can't
// be had). Log writes Warning and Error messages to standard error and drops the lower levels,
// as a host at its default level does.
using Pelvito.Renode.Peripherals;

namespace Pelvito.Renode.Logging
{
    public enum LogLevel
    {
        Noisy,
        Debug,
        Warning,
        Error,
    }

    public static class Logger
    {
        public static void Log(this IPeripheral peripheral, LogLevel level, string format, params object[] args)
        {
            var message = string.Format(format, args);
            if(level >= LogLevel.Warning)
            {
                Console.Error.WriteLine($"[{level}] {peripheral.GetType().Name}: {message}");
            }
        }
    }
}

namespace Pelvito.Renode.Exceptions
{
    public class ConstructionException : Exception
    {
        public ConstructionException(string message) : base(message)
        {
        }
    }
}

namespace Pelvito.Renode.Utilities
{
    public static class BitHelper
    {
        public static uint GetValue(uint value, int position, int width)
        {
            return (uint)(value >> position & ((1UL << width) - 1));
        }

        public static ushort GetValue(ushort value, int position, int width)
        {
            return (ushort)GetValue((uint)value, position, width);
        }

        public static bool[] GetBits(uint value)
        {
            return Enumerable.Range(0, 32).Select(bit => (value >> bit & 1) != 0).ToArray();
        }

        public static ulong SignExtend(ulong value, int width)
        {
            var unusedBits = 64 - width;
            return (ulong)((long)(value << unusedBits) >> unusedBits);
        }
    }
}
