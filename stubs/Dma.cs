// Stand-in for the emulator host's DMA engine (the host framework can't be had): it copies the
// bytes of a request over the system bus.
using Pelvito.Renode.Peripherals.Bus;

namespace Pelvito.Renode.Peripherals.DMA
{
    public enum TransferType
    {
        DoubleWord = 4,
    }

    public readonly record struct Place(ulong Address);

    public record Request(Place Source, Place Destination, int Size, TransferType ReadTransferType, TransferType WriteTransferType);

    public class DmaEngine
    {
        public DmaEngine(SystemBus bus)
        {
            this.bus = bus;
        }

        public void IssueCopy(Request request)
        {
            bus.WriteBytes(bus.ReadBytes(request.Source.Address, request.Size), request.Destination.Address);
        }

        private readonly SystemBus bus;
    }
}
