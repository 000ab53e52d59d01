// Stand-in for the emulator host's machine and GPIO line (the host framework can't be had):
// one machine holding one system bus, and an interrupt line whose state the host reads.
using Pelvito.Renode.Peripherals;
using Pelvito.Renode.Peripherals.Bus;

namespace Pelvito.Renode.Core
{
    public interface IMachine
    {
        SystemBus GetSystemBus(IPeripheral peripheral);
    }

    public class Machine : IMachine
    {
        public SystemBus GetSystemBus(IPeripheral peripheral) => systemBus;

        private readonly SystemBus systemBus = new SystemBus();
    }

    public class GPIO
    {
        public void Set(bool value) => IsSet = value;

        public bool IsSet { get; private set; }
    }
}
