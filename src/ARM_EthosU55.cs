/*
 * Emulates a neural processing unit as a memory-mapped peripheral. Software fills the
 * base-pointer, queue-base and queue-size registers, then sets the run bit in the Command
 * register, whose callback parses the whole command stream from system memory before the write
 * returns. Each 32-bit command word splits into opcode, encoding and parameter: CMD0 words either
 * stage a 16-bit setting or perform an operation, and CMD1 words carry a second 32-bit payload
 * that stages 48-bit addresses, signed strides, lengths or scales. Staged settings live in a
 * CommandRegisterState that persists across runs until reset, and DMA and pooling read them to
 * move data over the system bus. OP_STOP or OP_IRQ raises the interrupt line, while any failure
 * latches the parse-error flag, which blocks further runs until a reset.
 */
using System;
using System.Numerics;
using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Exceptions;
using Pelvito.Renode.Logging;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Peripherals.DMA;
using Pelvito.Renode.Utilities;

namespace Pelvito.Renode.Peripherals.ARM_Ethos
{
    /// <summary>
    /// All behaviour is driven from register callbacks, and the only outputs to the rest of the
    /// machine are the IRQ line and the memory traffic that DMA and pooling put on the system bus.
    /// </summary>
    public class ARM_EthosU55 : BasicDoubleWordPeripheral, IKnownSize
    {
        /// <summary>
        /// Only 128 and 256 are accepted; any other value throws ConstructionException before IRQ,
        /// the DMA engine or any register exists. The chosen value is kept for the Config register.
        /// </summary>
        public ARM_EthosU55(IMachine machine, int macsPerCycle = 256) : base(machine)
        {
            switch(macsPerCycle)
            {
            case 128:
            case 256:
                this.macsPerCycle = macsPerCycle;
                IRQ = new GPIO();
                dmaEngine = new DmaEngine(machine.GetSystemBus(this));
                // Registers must be defined before Reset, because Reset reaches UpdateInterrupts,
                // which reads the irqRaised field that DefineRegisters assigns; IRQ is created
                // first for the same reason.
                DefineRegisters();
                Reset();
                break;
            default:
                throw new ConstructionException("Ethos-U55 supports 128 or 256 MACs per cycle");
            }
        }

        public override void Reset()
        {
            // base.Reset restores the defined register fields to their reset values; SoftReset
            // relies on this, which is why it saves the pending levels before calling here.
            base.Reset();
            // Replacing the object drops every value staged by SET commands, so after reset all
            // tensor, kernel, scale and DMA settings read as zero until a new command stream sets
            // them.
            commandRegisters = new CommandRegisterState();
            // Re-drives IRQ from the freshly reset irq_raised flag so the output line follows it.
            UpdateInterrupts();
        }

        /// <summary>
        /// Covers offsets 0x000 through 0xFFF, enough for the last identification register at
        /// 0xFFC.
        /// </summary>
        public long Size => 0x1000;

        public GPIO IRQ { get; }

        /// <summary>
        /// Runs on any write to the Reset register. The pending security and privilege levels just
        /// written would be lost by Reset, so they are read first, written back, and then also
        /// copied into the read-only active fields of the Protection register. Example: writing
        /// 0b10 leaves pending_CSL NonSecure and pending_CPL User, and Protection then reads 0b10
        /// as well.
        /// </summary>
        private void SoftReset()
        {
            var pendingSecurityLevel = this.pendingSecurityLevel.Value;
            var pendingPrivilegeLevel = this.pendingPrivilegeLevel.Value;

            Reset();

            this.pendingSecurityLevel.Value = pendingSecurityLevel;
            this.pendingPrivilegeLevel.Value = pendingPrivilegeLevel;
            activeSecurityLevel.Value = pendingSecurityLevel;
            activePrivilegeLevel.Value = pendingPrivilegeLevel;
        }

        /// <summary>
        /// Called after writes to QBASE0, QBASE1 or QSIZE. While idle, a new queue description
        /// means the previous end-of-stream status no longer applies, so cmd_end_reached is
        /// cleared; during a run the flag is left alone.
        /// </summary>
        private void QueueUpdated()
        {
            if(!isRunning.Value)
            {
                commandEndReached.Value = false;
            }
        }

        /// <summary>
        /// The IRQ level is set from the irq_raised status flag; code that changes the flag calls
        /// this afterwards so the line follows it.
        /// </summary>
        private void UpdateInterrupts()
        {
            IRQ.Set(irqRaised.Value);
        }

        /// <summary>
        /// Joins the two 32-bit queue-base registers into one 64-bit address, QBASE1 supplying the
        /// upper half: QBASE0 = 0x2000_0000 and QBASE1 = 0x1 give 0x1_2000_0000.
        /// </summary>
        private ulong QueueBaseAddress => queueBase0.Value | queueBase1.Value << 32;

        /// <summary>
        /// Upper limit for QSIZE, 64 KiB; larger sizes are rejected before the stream is read.
        /// </summary>
        private const uint MaximumCommandBytes = 64 * 1024;
        /// <summary>
        /// Values of bits 10..15 of a command word: 0 marks a one-word CMD0 command, 16 a two-word
        /// CMD1 command with a 32-bit payload; any other value is a parse error.
        /// </summary>
        private const uint Cmd0Encoding = 0;
        private const uint Cmd1Encoding = 16;

        /// <summary>
        /// Builds a 48-bit unsigned value with the 16-bit parameter above the 32-bit payload:
        /// parameter 0x0001 and payload 0x2000_0000 give 0x0001_2000_0000. Used for bases, DMA
        /// offsets and DMA lengths.
        /// </summary>
        private static ulong Extend48(ushort parameter, uint payload)
        {
            return (ulong)parameter << 32 | payload;
        }

        /// <summary>
        /// Same 48-bit value, sign-extended from bit 47 so strides can be negative: parameter
        /// 0xFFFF with payload 0xFFFF_FFF0 gives -16, while parameter 0x0000 with payload 0x10
        /// gives 16.
        /// </summary>
        private static long SignExtend48(ushort parameter, uint payload)
        {
            return (long)BitHelper.SignExtend(Extend48(parameter, payload), 48);
        }

        /// <summary>
        /// Handles CMD0 opcodes 0x100 and above, each of which stores its 16-bit parameter
        /// unchanged into the matching CommandRegisterState field. Returns false for any opcode
        /// without a case, which the caller turns into a parse error; nothing is validated here, so
        /// checks on these values happen only when an operation reads them.
        /// </summary>
        private bool SetRegister(CommandOpcode opcode, ushort parameter)
        {
            switch(opcode)
            {
            case CommandOpcode.SetIfmPadTop:
                commandRegisters.IfmPadTop = parameter;
                break;
            case CommandOpcode.SetIfmPadLeft:
                commandRegisters.IfmPadLeft = parameter;
                break;
            case CommandOpcode.SetIfmPadRight:
                commandRegisters.IfmPadRight = parameter;
                break;
            case CommandOpcode.SetIfmPadBottom:
                commandRegisters.IfmPadBottom = parameter;
                break;
            case CommandOpcode.SetIfmDepthM1:
                commandRegisters.IfmDepthM1 = parameter;
                break;
            case CommandOpcode.SetIfmPrecision:
                commandRegisters.IfmPrecision = parameter;
                break;
            case CommandOpcode.SetIfmUpscale:
                commandRegisters.IfmUpscale = parameter;
                break;
            case CommandOpcode.SetIfmZeroPoint:
                commandRegisters.IfmZeroPoint = parameter;
                break;
            case CommandOpcode.SetIfmWidth0M1:
                commandRegisters.IfmWidth0M1 = parameter;
                break;
            case CommandOpcode.SetIfmHeight0M1:
                commandRegisters.IfmHeight0M1 = parameter;
                break;
            case CommandOpcode.SetIfmHeight1M1:
                commandRegisters.IfmHeight1M1 = parameter;
                break;
            case CommandOpcode.SetIfmIbEnd:
                commandRegisters.IfmIbEnd = parameter;
                break;
            case CommandOpcode.SetIfmRegion:
                commandRegisters.IfmRegion = parameter;
                break;
            case CommandOpcode.SetOfmWidthM1:
                commandRegisters.OfmWidthM1 = parameter;
                break;
            case CommandOpcode.SetOfmHeightM1:
                commandRegisters.OfmHeightM1 = parameter;
                break;
            case CommandOpcode.SetOfmDepthM1:
                commandRegisters.OfmDepthM1 = parameter;
                break;
            case CommandOpcode.SetOfmPrecision:
                commandRegisters.OfmPrecision = parameter;
                break;
            case CommandOpcode.SetOfmBlkWidthM1:
                commandRegisters.OfmBlkWidthM1 = parameter;
                break;
            case CommandOpcode.SetOfmBlkHeightM1:
                commandRegisters.OfmBlkHeightM1 = parameter;
                break;
            case CommandOpcode.SetOfmBlkDepthM1:
                commandRegisters.OfmBlkDepthM1 = parameter;
                break;
            case CommandOpcode.SetOfmZeroPoint:
                commandRegisters.OfmZeroPoint = parameter;
                break;
            case CommandOpcode.SetOfmWidth0M1:
                commandRegisters.OfmWidth0M1 = parameter;
                break;
            case CommandOpcode.SetOfmHeight0M1:
                commandRegisters.OfmHeight0M1 = parameter;
                break;
            case CommandOpcode.SetOfmHeight1M1:
                commandRegisters.OfmHeight1M1 = parameter;
                break;
            case CommandOpcode.SetOfmRegion:
                commandRegisters.OfmRegion = parameter;
                break;
            case CommandOpcode.SetKernelWidthM1:
                commandRegisters.KernelWidthM1 = parameter;
                break;
            case CommandOpcode.SetKernelHeightM1:
                commandRegisters.KernelHeightM1 = parameter;
                break;
            case CommandOpcode.SetKernelStride:
                commandRegisters.KernelStride = parameter;
                break;
            case CommandOpcode.SetParallelMode:
                commandRegisters.ParallelMode = parameter;
                break;
            case CommandOpcode.SetAccFormat:
                commandRegisters.AccFormat = parameter;
                break;
            case CommandOpcode.SetActivation:
                commandRegisters.Activation = parameter;
                break;
            case CommandOpcode.SetActivationMin:
                commandRegisters.ActivationMin = parameter;
                break;
            case CommandOpcode.SetActivationMax:
                commandRegisters.ActivationMax = parameter;
                break;
            case CommandOpcode.SetWeightRegion:
                commandRegisters.WeightRegion = parameter;
                break;
            case CommandOpcode.SetScaleRegion:
                commandRegisters.ScaleRegion = parameter;
                break;
            case CommandOpcode.SetAbStart:
                commandRegisters.AbStart = parameter;
                break;
            case CommandOpcode.SetBlockdep:
                commandRegisters.Blockdep = parameter;
                break;
            case CommandOpcode.SetDma0SrcRegion:
                commandRegisters.Dma0SrcRegion = parameter;
                break;
            case CommandOpcode.SetDma0DstRegion:
                commandRegisters.Dma0DstRegion = parameter;
                break;
            case CommandOpcode.SetIfm2Broadcast:
                commandRegisters.Ifm2Broadcast = parameter;
                break;
            case CommandOpcode.SetIfm2Scalar:
                commandRegisters.Ifm2Scalar = parameter;
                break;
            case CommandOpcode.SetIfm2Precision:
                commandRegisters.Ifm2Precision = parameter;
                break;
            case CommandOpcode.SetIfm2ZeroPoint:
                commandRegisters.Ifm2ZeroPoint = parameter;
                break;
            case CommandOpcode.SetIfm2Width0M1:
                commandRegisters.Ifm2Width0M1 = parameter;
                break;
            case CommandOpcode.SetIfm2Height0M1:
                commandRegisters.Ifm2Height0M1 = parameter;
                break;
            case CommandOpcode.SetIfm2Height1M1:
                commandRegisters.Ifm2Height1M1 = parameter;
                break;
            case CommandOpcode.SetIfm2IbStart:
                commandRegisters.Ifm2IbStart = parameter;
                break;
            case CommandOpcode.SetIfm2Region:
                commandRegisters.Ifm2Region = parameter;
                break;
            default:
                return false;
            }

            // queueReadOffset still holds the byte offset of the command being executed, so the
            // log points at it within the stream.
            this.Log(LogLevel.Debug, "{0} at +0x{1:X}: parameter 0x{2:X4}", opcode, queueReadOffset.Value, parameter);
            return true;
        }

        /// <summary>
        /// Handles every CMD1 command. Bases and DMA addresses or lengths are 48-bit zero-extended,
        /// strides are 48-bit sign-extended, weight and scale lengths keep only the payload, and
        /// the OFM and OPA scales also take a shift from the parameter. An unlisted opcode returns
        /// false and becomes a parse error in the caller.
        /// </summary>
        private bool SetPayloadRegister(PayloadCommandOpcode opcode, uint payload, ushort parameter)
        {
            switch(opcode)
            {
            case PayloadCommandOpcode.SetIfmBase0:
                commandRegisters.IfmBase0 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetIfmBase1:
                commandRegisters.IfmBase1 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetIfmBase2:
                commandRegisters.IfmBase2 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetIfmBase3:
                commandRegisters.IfmBase3 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetIfmStrideX:
                commandRegisters.IfmStrideX = SignExtend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetIfmStrideY:
                commandRegisters.IfmStrideY = SignExtend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetIfmStrideC:
                commandRegisters.IfmStrideC = SignExtend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetOfmBase0:
                commandRegisters.OfmBase0 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetOfmBase1:
                commandRegisters.OfmBase1 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetOfmBase2:
                commandRegisters.OfmBase2 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetOfmBase3:
                commandRegisters.OfmBase3 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetOfmStrideX:
                commandRegisters.OfmStrideX = SignExtend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetOfmStrideY:
                commandRegisters.OfmStrideY = SignExtend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetOfmStrideC:
                commandRegisters.OfmStrideC = SignExtend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetWeightBase:
                commandRegisters.WeightBase = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetWeightLength:
                commandRegisters.WeightLength = payload;
                break;
            case PayloadCommandOpcode.SetScaleBase:
                commandRegisters.ScaleBase = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetScaleLength:
                commandRegisters.ScaleLength = payload;
                break;
            case PayloadCommandOpcode.SetOfmScale:
                commandRegisters.OfmScale = payload;
                // Only the low six bits of the parameter are kept, giving a shift of 0..63, which
                // is exactly the range RoundedShiftRight accepts; for example parameter 0x0047
                // yields shift 7.
                commandRegisters.OfmScaleShift = (byte)(parameter & 0x3f);
                break;
            case PayloadCommandOpcode.SetOpaScale:
                commandRegisters.OpaScale = payload;
                commandRegisters.OpaScaleShift = (byte)(parameter & 0x3f);
                break;
            case PayloadCommandOpcode.SetOpbScale:
                commandRegisters.OpbScale = payload;
                break;
            case PayloadCommandOpcode.SetDma0Src:
                commandRegisters.Dma0Src = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetDma0Dst:
                commandRegisters.Dma0Dst = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetDma0Len:
                commandRegisters.Dma0Len = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetDma0Skip0:
                commandRegisters.Dma0Skip0 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetDma0Skip1:
                commandRegisters.Dma0Skip1 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetIfm2Base0:
                commandRegisters.Ifm2Base0 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetIfm2Base1:
                commandRegisters.Ifm2Base1 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetIfm2Base2:
                commandRegisters.Ifm2Base2 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetIfm2Base3:
                commandRegisters.Ifm2Base3 = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetIfm2StrideX:
                commandRegisters.Ifm2StrideX = SignExtend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetIfm2StrideY:
                commandRegisters.Ifm2StrideY = SignExtend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetIfm2StrideC:
                commandRegisters.Ifm2StrideC = SignExtend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetWeight1Base:
                commandRegisters.Weight1Base = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetWeight1Length:
                commandRegisters.Weight1Length = payload;
                break;
            case PayloadCommandOpcode.SetScale1Base:
                commandRegisters.Scale1Base = Extend48(parameter, payload);
                break;
            case PayloadCommandOpcode.SetScale1Length:
                commandRegisters.Scale1Length = payload;
                break;
            default:
                return false;
            }

            this.Log(LogLevel.Debug, "{0} at +0x{1:X}: parameter 0x{2:X4}, payload 0x{3:X8}", opcode, queueReadOffset.Value, parameter, payload);
            return true;
        }

        /// <summary>
        /// Performs the DMA0 copy described by the staged registers: each side names a region,
        /// whose 64-bit base is built from a pair of BASEP registers, and a 48-bit offset added to
        /// that base. Every failure path reports through ParseError and returns without issuing
        /// anything, which ExecuteCommandStream detects through the parse-error flag.
        /// </summary>
        private void IssueDmaTransfer()
        {
            // Bit 8 of either region setting selects internal memory; ORing both settings tests
            // the two sides with one check.
            if(((commandRegisters.Dma0SrcRegion | commandRegisters.Dma0DstRegion) >> 8 & 1) != 0)
            {
                // Internal memory is not implemented yet.
                ParseError("Internal DMA memory is not supported");
                return;
            }

            // The low byte is the region index; with 16 BASEP registers forming 8 pairs, only
            // indices 0..7 are valid and anything else is rejected just below.
            var sourceRegion = commandRegisters.Dma0SrcRegion & 0xff;
            var sourceOffset = commandRegisters.Dma0Src;
            var destinationRegion = commandRegisters.Dma0DstRegion & 0xff;
            var destinationOffset = commandRegisters.Dma0Dst;
            var length = commandRegisters.Dma0Len;

            if(sourceRegion >= 8 || destinationRegion >= 8)
            {
                ParseError($"Invalid DMA0 region: src region {sourceRegion}, dst region {destinationRegion}");
                return;
            }

            // Region n takes its low word from BASEP(2n) and its high word from BASEP(2n+1): for
            // region 1 with BASEP2 = 0x2000_0000 and BASEP3 = 0 the base is 0x2000_0000, and a
            // source offset of 0x100 then addresses 0x2000_0100.
            var sourceBase = basePointers[2 * sourceRegion + 1].Value << 32 | basePointers[2 * sourceRegion].Value;
            var destinationBase = basePointers[2 * destinationRegion + 1].Value << 32 | basePointers[2 * destinationRegion].Value;

            // Compared against ulong.MaxValue minus the offset so the test itself cannot wrap; a
            // base of 0xFFFF_FFFF_FFFF_FF00 with offset 0x200 is refused instead of wrapping to
            // 0x100.
            if(sourceBase > ulong.MaxValue - sourceOffset || destinationBase > ulong.MaxValue - destinationOffset)
            {
                ParseError($"DMA address overflow: source base 0x{sourceBase:X} + offset 0x{sourceOffset:X}, destination base 0x{destinationBase:X} + offset 0x{destinationOffset:X}");
                return;
            }

            var sourceAddress = sourceBase + sourceOffset;
            var destinationAddress = destinationBase + destinationOffset;

            var source = new Place(sourceAddress);
            var destination = new Place(destinationAddress);

            // The 48-bit length is narrowed to int for the request, and both sides are described
            // as double-word transfers.
            var request = new Request(source, destination, (int)length, TransferType.DoubleWord, TransferType.DoubleWord);
            this.Log(LogLevel.Debug, "Issuing DMA transfer: {0}", request);

            dmaEngine.IssueCopy(request);
        }

        /// <summary>
        /// Entered from the run bit of the Command register. After guard checks it validates QBASE
        /// and QSIZE, snapshots the queue from memory and walks it command by command, keeping
        /// QREAD at the offset of the current command. The only normal exit is OP_STOP; every other
        /// exit leaves isRunning false with the parse-error flag set, and running off the end of
        /// the stream is itself a parse error.
        /// </summary>
        private void ExecuteCommandStream()
        {
            if(isRunning.Value)
            {
                this.Log(LogLevel.Warning, "Ignoring command submission while running");
                return;
            }

            // Neither flag is cleared anywhere in this class except by reset, so submissions stay
            // ignored until then, without touching QREAD.
            if(commandParseError.Value || busStatus.Value)
            {
                this.Log(LogLevel.Warning, "Ignoring command submission while the NPU is in an error state");
                return;
            }

            // QREAD starts at zero so the first command is read from offset 0 and errors during
            // validation report +0x0.
            queueReadOffset.Value = 0;

            // Set before validation so that ParseError, which clears it, leaves a consistent idle
            // state on every early exit below.
            isRunning.Value = true;

            // QBASE must be 16-byte aligned: 0x2000_0010 passes, 0x2000_0004 is a parse error.
            if((QueueBaseAddress & 0xf) != 0)
            {
                ParseError("QBASE address is not aligned");
                return;
            }

            // QSIZE must be between 4 and 65536 bytes and a whole number of 32-bit words; 0,
            // 0x10002 and 6 are all refused.
            if(queueSize.Value == 0 || queueSize.Value > MaximumCommandBytes || (queueSize.Value & 0b11) != 0)
            {
                ParseError("Invalid QSIZE");
                return;
            }

            // Length of the command just handled, added to QREAD at the top of the next iteration;
            // starting at zero makes the first iteration read offset 0. Because the advance
            // happens at the loop top, the continue statements below move on correctly and QREAD
            // keeps pointing at the command last handled.
            var previousCommandLength = 0U;
            // The whole queue is copied once; later changes to that memory, including DMA writes
            // issued by this stream, are not seen by the running parse.
            var commandStream = sysbus.ReadBytes(QueueBaseAddress, (int)queueSize.Value);
            while(queueReadOffset.Value < (ulong)commandStream.Length)
            {
                queueReadOffset.Value += previousCommandLength;
                // After advancing past the last command QREAD equals the stream length, and
                // leaving here leads to the no-stop parse error.
                if(queueReadOffset.Value >= (ulong)commandStream.Length)
                {
                    break;
                }

                // PSE instructions are at least one word long
                var command = BitConverter.ToUInt32(commandStream.AsSpan((int)queueReadOffset.Value, sizeof(uint)));

                // Bits 10..15 hold the encoding. Example: word 0x0001_4020 has encoding (0x4020 >>
                // 10) & 0x3F = 16, so it is CMD1 with opcode 0x020 and parameter 0x0001.
                var encodedCommand = BitHelper.GetValue(command, 10, 6);
                switch(encodedCommand)
                {
                case Cmd0Encoding:
                case Cmd1Encoding:
                    // These are valid instructions
                    break;
                default:
                    ParseError($"Invalid command encoding: 0x{encodedCommand:X}");
                    return;
                }

                var isCmd0 = encodedCommand == Cmd0Encoding;
                var commandLengthInWords = isCmd0 ? 1 : 2;
                // CMD0 takes 4 bytes and CMD1 takes 8; this length is what the next iteration adds
                // to QREAD.
                var commandLength = commandLengthInWords * sizeof(uint);
                // A CMD1 header in the last word of the stream would leave no room for its
                // payload; the check runs for CMD0 too but cannot fail there, since the offset and
                // QSIZE are both multiples of 4.
                if(queueReadOffset.Value + (ulong)commandLength > (ulong)commandStream.Length)
                {
                    ParseError("Truncated CMD1 payload");
                    return;
                }

                previousCommandLength = (uint)commandLength;
                // The opcode is bits 0..9 and the parameter bits 16..31, e.g. word 0x0003_0105
                // gives CMD0 opcode 0x105 (SetIfmPrecision) with parameter 3.
                var opcode = BitHelper.GetValue(command, 0, 10);
                var parameter = (ushort)BitHelper.GetValue(command, 16, 16);

                if(isCmd0)
                {
                    this.Log(LogLevel.Noisy, "U55 CMD0 at +0x{0:X}: opcode=0x{1:X}, parameter=0x{2:X}", queueReadOffset.Value, opcode, parameter);

                    // CMD0 opcodes from 0x100 upward only stage settings; lower ones are
                    // operations handled by the switch below.
                    if(opcode >= 0x100)
                    {
                        if(!SetRegister((CommandOpcode)opcode, parameter))
                        {
                            ParseError($"Unknown CMD0 SET opcode +0x{opcode:X}");
                            return;
                        }
                        continue;
                    }

                    var commandOpcode = (CommandOpcode)opcode;
                    switch(commandOpcode)
                    {
                    // These three are accepted and have no effect here.
                    case CommandOpcode.OpDmaWait:
                    case CommandOpcode.OpKernelWait:
                    case CommandOpcode.OpPmuMask:
                        break;
                    // The normal end of a stream: clears running, reports cmd_end_reached, raises
                    // the interrupt and ORs the parameter into irq_history_mask, so a mask of
                    // 0x0001 and parameter 0x0004 leave 0x0005. QREAD stays at the offset of this
                    // command.
                    case CommandOpcode.OpStop:
                        isRunning.Value = false;
                        commandEndReached.Value = true;
                        irqRaised.Value = true;
                        irqHistoryMask.Value |= parameter;
                        UpdateInterrupts();
                        return;
                    // Raises the interrupt and records the parameter in the history mask as
                    // OP_STOP does, but execution continues with the next command.
                    case CommandOpcode.OpIrq:
                        irqRaised.Value = true;
                        irqHistoryMask.Value |= parameter;
                        UpdateInterrupts();
                        break;
                    case CommandOpcode.OpDmaStart:
                        // IssueDmaTransfer reports failure only through the parse-error flag, so
                        // the flag is checked here to stop the stream at the failing command.
                        IssueDmaTransfer();
                        if(commandParseError.Value) return;
                        break;
                    case CommandOpcode.OpPool:
                        // ExecutePool signals ordinary failures by returning false and some bad
                        // settings by exceptions; both outcomes end the stream as a parse error at
                        // this command, and a failed pool writes no output.
                        try
                        {
                            if(!ExecutePool(parameter))
                            {
                                ParseError("POOL operation failed");
                                return;
                            }
                        }
                        // Out-of-bounds IFM reads, element width code 3 and checked overflows
                        // throw; they fail the pool as well.
                        catch(Exception exception) when(exception is InvalidOperationException || exception is OverflowException)
                        {
                            ParseError($"POOL operation failed: {exception.Message}");
                            return;
                        }
                        break;
                    case CommandOpcode.OpConv:
                    case CommandOpcode.OpDepthwise:
                    case CommandOpcode.OpElementwise:
                        this.Log(LogLevel.Warning, $"NPU operation {commandOpcode} is not implemented");
                        isRunning.Value = false;
                        commandParseError.Value = true;
                        irqRaised.Value = true;
                        UpdateInterrupts();
                        return;
                    default:
                        ParseError($"Unknown CMD0 opcode +0x{opcode:X}");
                        return;
                    }
                }
                else
                {
                    // The payload is the second word; the length check above keeps those four
                    // bytes inside the snapshot.
                    var payload = BitConverter.ToUInt32(commandStream.AsSpan((int)queueReadOffset.Value + sizeof(uint), sizeof(uint)));

                    this.Log(LogLevel.Noisy, "U55 CMD1 at 0x{0:X}: opcode=0x{1:X}, parameter=0x{2:X}, payload=0x{3:X8}", queueReadOffset.Value, opcode, parameter, payload);

                    // Every CMD1 is a register write, so an opcode SetPayloadRegister does not
                    // know is a parse error.
                    if(!SetPayloadRegister((PayloadCommandOpcode)opcode, payload, parameter))
                    {
                        ParseError($"Unknown CMD1 opcode +0x{opcode:X}");
                        return;
                    }
                    continue;
                }
            }

            // Reached only when the snapshot is exhausted without OP_STOP; QREAD then equals
            // QSIZE.
            ParseError("Command stream has no NPU_OP_STOP");
        }

        /// <summary>
        /// Common failure path: leaves the idle state with cmd_parse_error latched, which makes
        /// ExecuteCommandStream ignore further runs until a reset. It does not raise the interrupt,
        /// and QREAD keeps the offset of the failing command for diagnosis.
        /// </summary>
        private void ParseError(string reason)
        {
            isRunning.Value = false;
            commandParseError.Value = true;
            this.Log(LogLevel.Error, "U55 command parse error at +0x{0:X}: {1}", queueReadOffset.Value, reason);
        }

        /// <summary>
        /// Shifts acc right by shift bits after adding a rounding amount chosen by mode. The sum is
        /// done in BigInteger so acc plus the rounding amount cannot overflow. Operator precedence
        /// matters: One &lt;&lt; shift - 1 is 2^(shift-1), the half-unit for the shift.
        /// </summary>
        private static long RoundedShiftRight(long acc, int shift, RoundingMode mode, int doubleRoundShift)
        {
            // The shift is limited to 0..63 and doubleRoundShift to 0..30; values outside throw
            // rather than producing a meaningless shift.
            if(shift < 0 || shift > 63)
            {
                throw new ArgumentOutOfRangeException(nameof(shift));
            }
            if(doubleRoundShift < 0 || doubleRoundShift > 30)
            {
                throw new ArgumentOutOfRangeException(nameof(doubleRoundShift));
            }
            // A zero shift needs no rounding, and its half-unit of 2^-1 would have no integer
            // form.
            if(shift == 0)
            {
                return acc;
            }

            var roundAmount = BigInteger.One << shift - 1;
            // The extra double-rounding amount 2^(30 - doubleRoundShift) applies only to large
            // shifts: with doubleRoundShift 0 it is 2^30, added when the shift is 32 or more.
            var extraRoundAmount = shift > 31 - doubleRoundShift ? BigInteger.One << 30 - doubleRoundShift : BigInteger.Zero;
            switch(mode)
            {
            // Adds the extra amount away from zero, subtracting it for negative acc, on top of the
            // half-unit, then finishes like Natural.
            case RoundingMode.DoubleSymmetric:
                roundAmount += acc >= 0 ? extraRoundAmount : -extraRoundAmount;
                goto case RoundingMode.Natural;

            // Adds the extra amount whatever the sign, then finishes like Natural.
            case RoundingMode.DoubleAsymmetric:
                roundAmount += extraRoundAmount;
                goto case RoundingMode.Natural;

            // Rounds toward zero: non-negative values are floored with nothing added, negatives
            // get 2^shift - 1 added first. Example: acc -5, shift 1 gives (-5 + 1) >> 1 = -2.
            case RoundingMode.TruncateToZero:
                roundAmount = acc >= 0 ? BigInteger.Zero : (BigInteger.One << shift) - 1;
                goto case RoundingMode.Natural;

            // Plain floor: the arithmetic shift alone rounds toward negative infinity, e.g. -5 >>
            // 1 = -3.
            case RoundingMode.TruncateToLower:
                roundAmount = BigInteger.Zero;
                goto case RoundingMode.Natural;

            // The half-unit minus one for negatives rounds ties away from zero: acc -5, shift 1
            // gives (-5 + 0) >> 1 = -3, while acc 5 gives (5 + 1) >> 1 = 3.
            case RoundingMode.Symmetric:
                if(acc < 0)
                {
                    roundAmount -= 1;
                }
                goto case RoundingMode.Natural;

            // The half-unit is added, then an arithmetic shift, so ties round up: acc 5, shift 1
            // gives 3 and acc -5 gives (-5 + 1) >> 1 = -2.
            case RoundingMode.Natural:
                return (long)((acc + roundAmount) >> shift);
            default:
                throw new ArgumentOutOfRangeException(nameof(mode));
            }
        }

        /// <summary>
        /// Converts an accumulator to an output value. None passes it through; AveragePool derives
        /// a scale and shift from the number of valid kernel taps; Normal multiplies by the staged
        /// OFM scale and shifts by the OFM shift; ShiftOnly applies just the shift. Returns false,
        /// with an error logged, when the count, scale mode or rounding mode cannot be used, and
        /// the checked multiply can throw OverflowException.
        /// </summary>
        private bool TryRescale(long accumulator, RescaleMode mode, int validCount, out long result)
        {
            result = 0;

            if(mode == RescaleMode.None)
            {
                result = accumulator;
                return true;
            }

            long scale;
            int shift;

            if(mode == RescaleMode.AveragePool)
            {
                if(validCount < 1 || validCount > 64)
                {
                    this.Log(LogLevel.Error, "Invalid average pool count: {0}", validCount);
                    return false;
                }

                // normalizationBits is the bit length of validCount - 1. Example: count 9 gives 8,
                // so 4 bits; scale = ((2^31 + 1) << 4) / 9 = 3817748709 and shift 35, so
                // accumulator 90 becomes 90 * 3817748709 shifted right by 35 with rounding, which
                // is 10. Count 1 gives 0 bits, scale 2^31 + 1 and shift 31.
                var normalizationBits = 32 - BitOperations.LeadingZeroCount((uint)(validCount - 1));
                scale = ((1L << 31) + 1 << normalizationBits) / validCount;
                shift = 31 + normalizationBits;
            }
            else
            {
                // Both Normal and ShiftOnly need bit 8 of OFM precision set, which selects the
                // single staged scale; with it clear the element fails with a per-channel log
                // message.
                if(((commandRegisters.OfmPrecision >> 8) & 1) == 0)
                {
                    this.Log(LogLevel.Error, "Per-channel rescaling is not implemented");
                    return false;
                }

                scale = commandRegisters.OfmScale;
                shift = commandRegisters.OfmScaleShift;
            }

            // OFM precision bits 14..15 choose the rounding: 0 double symmetric, 1 truncate toward
            // zero, 2 natural; 3 yields null and fails below. DoubleAsymmetric, TruncateToLower
            // and Symmetric are never chosen here.
            var roundingMode = ((commandRegisters.OfmPrecision >> 14) & 0b11) switch
            {
                0 => RoundingMode.DoubleSymmetric,
                1 => RoundingMode.TruncateToZero,
                2 => RoundingMode.Natural,
                _ => (RoundingMode?)null,
            };

            if(roundingMode == null)
            {
                this.Log(LogLevel.Error, "Reserved OFM rounding mode");
                return false;
            }

            // ShiftOnly skips the multiply. Otherwise the product is checked, so a scale such as
            // 0xFFFF_FFFF times a large accumulator throws OverflowException, which the pool
            // handler turns into a parse error.
            var scaledAccumulator = mode == RescaleMode.ShiftOnly ? accumulator : checked(accumulator * scale);
            // Fixed at zero here, so the double-rounding extra is 2^30 and applies only when the
            // shift is 32 or more.
            var doubleRoundingShift = 0;
            result = RoundedShiftRight(scaledAccumulator, shift, roundingMode.Value, doubleRoundingShift);
            return true;
        }

        /// <summary>
        /// Rescales one accumulator and stores it at the element's position in the output buffer,
        /// using the OFM strides, layout and element size. Returns false without writing when
        /// rescaling fails or the offset is out of range; ExecutePool then abandons the whole pool.
        /// </summary>
        private bool WriteAccumulator(byte[] outputBuffer, int row, int column, int channel, long accumulator, RescaleMode rescaleMode, int validCount)
        {
            if(!TryRescale(accumulator, rescaleMode, validCount, out var output)) return false;

            var offset = GetTensorOffset(row, column, channel, false);
            var byteLength = GetElementByteLength(false);
            // The offset must leave room for the full element: with a 16-byte buffer and 4-byte
            // elements, offsets 0..12 are accepted and 13 is not.
            if(offset < 0 || offset > outputBuffer.Length - byteLength)
            {
                this.Log(LogLevel.Error, "Out of bounds output write: x={0}, y={1}, c={2}, outputLength={3}, offset={4}, bytes={5}", column, row, channel, outputBuffer.Length, offset, byteLength);
                return false;
            }

            // Stores the low bytes least significant first; higher bits are dropped, so an output
            // of 0x1FF in a one-byte element is stored as 0xFF, as is -1.
            for(var index = 0; index < byteLength; ++index)
            {
                outputBuffer[offset + index] = (byte)(output >> 8 * index);
            }

            return true;
        }

        /// <summary>
        /// Element size in bytes from the precision bits: input uses IFM precision bits 2..3,
        /// output uses OFM precision bits 1..2. Codes 0, 1 and 2 mean 1, 2 and 4 bytes; code 3
        /// throws InvalidOperationException, which the pool handler reports as a failed pool.
        /// </summary>
        private int GetElementByteLength(bool input)
        {
            switch((input ? commandRegisters.IfmPrecision >> 2 : commandRegisters.OfmPrecision >> 1) & 0b11)
            {
            case 0: return 1;
            case 1: return 2;
            case 2: return 4;
            default: throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Returns a byte offset relative to the tensor base. Strides are signed, so the result can
        /// be negative.
        /// </summary>
        private long GetTensorOffset(long row, long column, long channel, bool input)
        {
            var (columnStride, rowStride, channelStride) = GetTensorStrides(input);

            var rawChannelOffset = channel * channelStride;
            // In the brick layout, channels are grouped in blocks of 16: the channel stride steps
            // between blocks and the element size steps within one. Example: channel 20 with
            // channel stride 256 and 1-byte elements sits at 1 * 256 + 4 = 260 bytes, plus the row
            // and column terms.
            if(IsNHCWB16Layout(input))
            {
                rawChannelOffset = (channel / 16) * channelStride + (channel % 16) * GetElementByteLength(input);
            }

            return rawChannelOffset + row * rowStride + column * columnStride;
        }

        /// <summary>
        /// Reads one raw element for the given coordinates, zero-extended to uint, leaving the
        /// signed reading to DecodeTensorValue. Coordinates are not checked against the tensor
        /// dimensions, only the resulting offset against the buffer, so strides that reach past it
        /// surface as an InvalidOperationException.
        /// </summary>
        private uint GetTensorValue(long row, long column, long channel, bool input, byte[] bytes)
        {
            var rawOffset = GetTensorOffset(row, column, channel, input);

            var length = GetElementByteLength(input);
            // Checks both ends, as WriteAccumulator does, before the offset is narrowed to int.
            if(rawOffset < 0 || rawOffset > bytes.Length - length) throw new InvalidOperationException($"Out of bounds address: {row} {column} {channel} {input}, {bytes.Length} {rawOffset}");

            switch(length)
            {
            case 1: return bytes[rawOffset];
            case 2: return BitConverter.ToUInt16(bytes, (int)rawOffset);
            case 4: return BitConverter.ToUInt32(bytes, (int)rawOffset);
            default: throw new System.Diagnostics.UnreachableException();
            }
        }

        /// <summary>
        /// Widens a raw element to long, sign-extending when signed: one byte of 0xFF is -1 signed
        /// or 255 unsigned, and two bytes of 0x8000 are -32768 or 32768.
        /// </summary>
        private long DecodeTensorValue(uint raw, int byteLength, bool signed)
        {
            return byteLength switch
            {
                1 => signed ? unchecked((sbyte)raw) : (byte)raw,
                2 => signed ? unchecked((short)raw) : (ushort)raw,
                4 => signed ? unchecked((int)raw) : raw,
                _ => throw new System.Diagnostics.UnreachableException(),
            };
        }

        /// <summary>
        /// Bit 6 of the relevant precision register selects the 16-channel brick layout; when it is
        /// clear, channels are addressed with the channel stride alone.
        /// </summary>
        private bool IsNHCWB16Layout(bool input)
        {
            return (((input ? commandRegisters.IfmPrecision : commandRegisters.OfmPrecision) >> 6) & 1) != 0;
        }

        /// <summary>
        /// Resolves the tensor's address as the region's 64-bit base plus the staged base-0 offset.
        /// Region numbers of 8 or more, or a sum that would pass ulong.MaxValue, log an error and
        /// return false.
        /// </summary>
        private bool TryGetBufferAddress(bool input, out ulong address)
        {
            address = 0;
            var region = input ? commandRegisters.IfmRegion : commandRegisters.OfmRegion;
            var offset = input ? commandRegisters.IfmBase0 : commandRegisters.OfmBase0;
            // basePointers holds 16 registers forming 8 regions, so the limit is 8.
            if(region >= basePointers.Length / 2)
            {
                this.Log(LogLevel.Error, "Invalid {0} region: {1}", input ? "IFM" : "OFM", region);
                return false;
            }

            var basePointer = (basePointers[2 * region + 1].Value << 32) | basePointers[2 * region].Value;
            if(basePointer > ulong.MaxValue - offset)
            {
                this.Log(LogLevel.Error, "Region: {0} address overflow", input ? "IFM" : "OFM");
                return false;
            }

            address = basePointer + offset;
            return true;
        }

        /// <summary>
        /// Byte size of the tensor from its dimensions and element size alone, e.g. 3 x 3 x 20
        /// one-byte elements in brick layout round the depth up to 32 and give 288 bytes. Strides
        /// play no part, so they must keep every element inside this length or reads fail in
        /// GetTensorValue.
        /// </summary>
        private int GetBufferLength(bool input)
        {
            var (width, height, depth) = GetTensorDimensions(input);
            if(IsNHCWB16Layout(input))
            {
                // Channels are padded to a multiple of 16
                depth = (depth + 15) / 16 * 16;
            }

            return height * width * depth * GetElementByteLength(input);
        }

        // Read the input tensor bytes from memory
        private bool ReadInputBytes(out byte[] bytes)
        {
            bytes = null;

            if(!TryGetBufferAddress(true, out var inputBaseAddress)) return false;
            var inputLength = GetBufferLength(true);

            // The input is copied from memory in one read; pooling then works only on this copy.
            bytes = sysbus.ReadBytes(inputBaseAddress, inputLength);
            this.Log(LogLevel.Debug, "Read input: address=0x{0:X}, length={1}", inputBaseAddress, inputLength);
            return true;
        }

        // Write the output tensor bytes to memory
        private bool WriteOutputBytes(byte[] bytes)
        {
            if(!TryGetBufferAddress(false, out var outputBaseAddress)) return false;

            sysbus.WriteBytes(bytes, outputBaseAddress);
            this.Log(LogLevel.Debug, "Written output: address=0x{0:X}, length={1}", outputBaseAddress, bytes.Length);
            return true;
        }

        /// <summary>
        /// Dimensions are the stored minus-one values plus one, so a staged 0 means 1; for the
        /// output these come from OfmWidth0M1 and OfmHeight0M1.
        /// </summary>
        private (int Width, int Height, int Depth) GetTensorDimensions(bool input)
        {
            return input
                ? (commandRegisters.IfmWidth0M1 + 1, commandRegisters.IfmHeight0M1 + 1, commandRegisters.IfmDepthM1 + 1)
                : (commandRegisters.OfmWidth0M1 + 1, commandRegisters.OfmHeight0M1 + 1, commandRegisters.OfmDepthM1 + 1);
        }

        /// <summary>
        /// Returned in column, row, channel order, matching the X, Y and C stride settings, which
        /// are signed byte strides.
        /// </summary>
        private (long Column, long Row, long Channel) GetTensorStrides(bool input)
        {
            return input
                ? (commandRegisters.IfmStrideX, commandRegisters.IfmStrideY, commandRegisters.IfmStrideC)
                : (commandRegisters.OfmStrideX, commandRegisters.OfmStrideY, commandRegisters.OfmStrideC);
        }

        /// <summary>
        /// Each stride is 1 plus a three-bit value whose low bit is bit 0 (X) or bit 1 (Y) and
        /// whose two high bits are bits 6..7 (X) or 9..10 (Y). Examples: KernelStride 0x0003 gives
        /// strides 2 and 2; 0x0040 gives X = ((1 &lt;&lt; 1) | 0) + 1 = 3 and Y = 1. The range is
        /// 1..8.
        /// </summary>
        private (int X, int Y) GetKernelStrides()
        {
            var strideXLsb = BitHelper.GetValue(commandRegisters.KernelStride, 0, 1);
            var strideYLsb = BitHelper.GetValue(commandRegisters.KernelStride, 1, 1);
            var strideXMsb = BitHelper.GetValue(commandRegisters.KernelStride, 6, 2);
            var strideYMsb = BitHelper.GetValue(commandRegisters.KernelStride, 9, 2);

            var strideX = (((strideXMsb << 1) | strideXLsb) + 1);
            var strideY = (((strideYMsb << 1) | strideYLsb) + 1);
            return (strideX, strideY);
        }

        /// <summary>
        /// Runs one pooling operation over the whole output tensor; parameter 0, 1 and 2 select
        /// max, average and reduce-sum. Each output element is accumulated, rescaled and placed in
        /// a zeroed buffer, which reaches memory only after every element succeeds. A false return
        /// leaves memory untouched, and bounds and element-size problems throw for the caller to
        /// handle.
        /// </summary>
        private bool ExecutePool(ushort parameter)
        {
            var mode = parameter switch
            {
                0 => PoolMode.Max,
                1 => PoolMode.Average,
                2 => PoolMode.ReduceSum,
                _ => (PoolMode?)null,
            };
            if(mode is null)
            {
                this.Log(LogLevel.Error, "Invalid OP_POOL mode: {0}", parameter);
                return false;
            }

            if(!ReadInputBytes(out var inputBytes)) return false;
            // Zero-filled output sized from the OFM dimensions; bytes no element covers, such as
            // stride gaps or brick padding channels, are written back as zeros by
            // WriteOutputBytes.
            var outputBytes = new byte[GetBufferLength(false)];

            // Dilation is fixed at 1, so kernel width and height are simply the staged minus-one
            // values plus one.
            const int kernelDilationX = 1;
            const int kernelDilationY = 1;
            var kernelWidth = (commandRegisters.KernelWidthM1 / kernelDilationX) + 1;
            var kernelHeight = (commandRegisters.KernelHeightM1 / kernelDilationY) + 1;
            var (kernelStrideX, kernelStrideY) = GetKernelStrides();

            var (inputWidth, inputHeight, inputDepth) = GetTensorDimensions(true);
            var (outputWidth, outputHeight, outputDepth) = GetTensorDimensions(false);
            // Bit 0 of IFM precision marks the input elements as signed.
            bool inputSigned = BitHelper.GetBits(commandRegisters.IfmPrecision)[0];
            int inputElementLength = GetElementByteLength(true);

            // Top and left padding use 15 bits, bottom and right 16; only top and left shift the
            // kernel window, while all four decide whether average pooling counts its taps.
            int paddingTop = BitHelper.GetValue(commandRegisters.IfmPadTop, 0, 15);
            int paddingLeft = BitHelper.GetValue(commandRegisters.IfmPadLeft, 0, 15);
            int paddingBottom = BitHelper.GetValue(commandRegisters.IfmPadBottom, 0, 16);
            int paddingRight = BitHelper.GetValue(commandRegisters.IfmPadRight, 0, 16);
            bool hasPadding = paddingTop != 0 || paddingLeft != 0 || paddingBottom != 0 || paddingRight != 0;

            this.Log(LogLevel.Debug, "POOL configuration: kernel={0}x{1}, stride={2}x{3}, dilation={4}x{5}, output={6}x{7}x{8}, pad={9},{10},{11},{12}, mode={13}",
                kernelWidth, kernelHeight, kernelStrideX, kernelStrideY, kernelDilationX, kernelDilationY,
                outputWidth, outputHeight, outputDepth, paddingTop, paddingLeft, paddingBottom, paddingRight, mode);

            // Loops over output rows, columns and channels; each element starts a fresh
            // accumulator and is finished by WriteAccumulator before the next one.
            for(var outputY = 0; outputY < outputHeight; ++outputY)
            for(var outputX = 0; outputX < outputWidth; ++outputX)
            for(var outputChannel = 0; outputChannel < outputDepth; ++outputChannel)
            {
                // Max starts at int.MinValue so the first valid tap replaces it; if every tap
                // falls in padding, that start value is what gets written, truncated to the
                // element size. Sums start at zero.
                long accumulator = mode == PoolMode.Max ? int.MinValue : 0;
                int validCount = 0;

                // Reduce-sum adds every input channel at the output's own row and column, ignoring
                // the kernel, strides and padding, and leaves validCount at zero, which ShiftOnly
                // rescaling does not read.
                if(mode == PoolMode.ReduceSum)
                {
                    for(var inputChannel = 0; inputChannel < inputDepth; ++inputChannel)
                    {
                        var raw = GetTensorValue(outputY, outputX, inputChannel, true, inputBytes);
                        var value = DecodeTensorValue(raw, inputElementLength, inputSigned);
                        accumulator += value;
                    }
                }
                else
                {
                    for(var kernelY = 0; kernelY < kernelHeight; ++kernelY)
                    for(var kernelX = 0; kernelX < kernelWidth; ++kernelX)
                    {
                        // Input coordinate = output position times kernel stride, plus the kernel
                        // tap, minus the leading padding: with left padding 1, stride 2, output
                        // column 0 and tap 0 this is -1, a padded position.
                        var inputX = -paddingLeft + outputX * kernelStrideX + kernelX * kernelDilationX;
                        var inputY = -paddingTop + outputY * kernelStrideY + kernelY * kernelDilationY;

                        var inputChannel = outputChannel;
                        // Taps outside the input are skipped and not counted, so a padded tap adds
                        // nothing to the max or sum and stays out of the average divisor.
                        if(inputX < 0 || inputY < 0 || inputX >= inputWidth || inputY >= inputHeight)
                        {
                            continue;
                        }

                        ++validCount;
                        var raw = GetTensorValue(inputY, inputX, inputChannel, true, inputBytes);
                        var value = DecodeTensorValue(raw, inputElementLength, inputSigned);
                        // Max uses Math.Max; the average sum is checked and throws
                        // OverflowException on overflow.
                        accumulator = mode == PoolMode.Max ? Math.Max(accumulator, value) : checked(accumulator + value);
                    }
                }

                // Max writes the raw accumulator and reduce-sum only shifts. Average with any
                // padding divides by the count of valid taps, failing when every tap was padded;
                // without padding the count is ignored and the staged OFM scale and shift are
                // applied.
                var rescaleMode = mode switch
                {
                    PoolMode.Max => RescaleMode.None,
                    PoolMode.Average => hasPadding ? RescaleMode.AveragePool : RescaleMode.Normal,
                    PoolMode.ReduceSum => RescaleMode.ShiftOnly,
                    _ => throw new System.Diagnostics.UnreachableException(),
                };
                if(!WriteAccumulator(outputBytes, outputY, outputX, outputChannel, accumulator, rescaleMode, validCount))
                {
                    return false;
                }
            }

            // Reached only after every element was placed in the buffer; a failure to resolve the
            // output address still fails the pool.
            return WriteOutputBytes(outputBytes);
        }

        /// <summary>
        /// Defines every register the peripheral responds to and captures the field handles the
        /// rest of the class reads and writes. It must run before Reset and before any command
        /// execution, since those paths dereference these fields.
        /// </summary>
        private void DefineRegisters()
        {
            Registers.Id.Define(this, Identifier);

            // Status is read-only. Bit 0 is the running state, bit 1 irq_raised, bit 2 bus_status,
            // bit 4 cmd_parse_error, bit 5 cmd_end_reached and bits 16..31 the IRQ history;
            // reset_status always reads 0.
            Registers.Status.Define(this)
                .WithValueField(16, 16, out irqHistoryMask, FieldMode.Read, name: "irq_history_mask")
                .WithTag("faulting_channel", 12, 4)
                .WithTag("faulting_interface", 11, 1)
                .WithReservedBits(9, 2)
                .WithTaggedFlag("ecc_fault", 8)
                .WithTaggedFlag("wd_fault", 7)
                .WithTaggedFlag("pmu_irq_raised", 6)
                .WithFlag(5, out commandEndReached, FieldMode.Read, name: "cmd_end_reached")
                .WithFlag(4, out commandParseError, FieldMode.Read, name: "cmd_parse_error")
                .WithFlag(3, FieldMode.Read, valueProviderCallback: _ => false, name: "reset_status")
                .WithFlag(2, out busStatus, FieldMode.Read, name: "bus_status")
                .WithFlag(1, out irqRaised, FieldMode.Read, name: "irq_raised")
                .WithFlag(0, out isRunning, FieldMode.Read, name: "state")
            ;

            // Reset value 0xC sets the two Q-enable flags. Bits 16..31 clear history bits: with a
            // history of 0x0005, writing 0x0001 << 16 leaves 0x0004. Bit 1 clears irq_raised and
            // lowers IRQ; bit 0 starts command-stream execution, which completes inside this
            // write.
            Registers.Command.Define(this, 0xC)
                .WithValueField(16, 16, FieldMode.Read | FieldMode.Write, writeCallback: (_, value) =>
                {
                    irqHistoryMask.Value &= ~value;
                }, name: "clear_irq_history")
                .WithReservedBits(4, 12)
                .WithFlag(3, FieldMode.Read | FieldMode.Write, name: "power_q_enable")
                .WithFlag(2, FieldMode.Read | FieldMode.Write, name: "clock_q_enable")
                .WithFlag(1, FieldMode.Read | FieldMode.Write, writeCallback: (_, value) =>
                {
                    if(value)
                    {
                        irqRaised.Value = false;
                        UpdateInterrupts();
                    }
                }, name: "clear_irq")
                .WithFlag(0, FieldMode.Read | FieldMode.Write, writeCallback: (_, value) =>
                {
                    // Only a 1 starts a run; writing 0 to this bit, for example while clearing the
                    // interrupt, does nothing.
                    if(value)
                    {
                        ExecuteCommandStream();
                    }
                }, name: "transition_to_running_state")
            ;

            // Any write to this register runs SoftReset, which carries the two pending level
            // fields across the reset.
            Registers.Reset.Define(this)
                .WithEnumField<DoubleWordRegister, SecurityLevel>(1, 1, out pendingSecurityLevel, name: "pending_CSL")
                .WithEnumField<DoubleWordRegister, PrivilegeLevel>(0, 1, out pendingPrivilegeLevel, name: "pending_CPL")
                .WithReservedBits(2, 30)
                .WithWriteCallback((_, __) => SoftReset())
            ;

            // Writes to either QBASE half or to QSIZE go through QueueUpdated; the two halves are
            // combined by QueueBaseAddress when a run starts.
            Registers.QueueBase0.Define(this)
                .WithValueField(0, 32, out queueBase0, writeCallback: (_, __) => QueueUpdated(), name: "QBASE0");

            Registers.QueueBase1.Define(this)
                .WithValueField(0, 32, out queueBase1, writeCallback: (_, __) => QueueUpdated(), name: "QBASE1");

            // Read-only byte offset of the current command within the stream, kept by
            // ExecuteCommandStream.
            Registers.QueueRead.Define(this)
                .WithValueField(0, 32, out queueReadOffset, FieldMode.Read, name: "QREAD");

            Registers.QueueConfig.Define(this)
                .WithValueField(0, 32, name: "QCONFIG");

            Registers.QueueSize.Define(this)
                .WithValueField(0, 32, out queueSize, writeCallback: (_, __) => QueueUpdated(), name: "QSIZE");

            // Read-only copy of the levels last applied by SoftReset; software changes them only
            // through the Reset register.
            Registers.Protection.Define(this)
                .WithReservedBits(2, 30)
                .WithEnumField(1, 1, out activeSecurityLevel, FieldMode.Read, name: "active_CSL")
                .WithEnumField(0, 1, out activePrivilegeLevel, FieldMode.Read, name: "active_CPL")
            ;

            // Read-only configuration: shram_size reports 48, and macs_per_cc reports 7 for 128
            // MACs and 8 for 256, the base-2 logarithm.
            Registers.Config.Define(this)
                .WithValueField(28, 4, FieldMode.Read, name: "product")
                .WithFlag(27, FieldMode.Read, name: "custom_dma")
                .WithReservedBits(16, 11)
                .WithValueField(8, 8, FieldMode.Read, valueProviderCallback: _ => SharedBufferSizeInKilobytes, name: "shram_size")
                .WithValueField(4, 4, FieldMode.Read, name: "cmd_stream_version")
                .WithValueField(0, 4, FieldMode.Read, valueProviderCallback: _ => (uint)(macsPerCycle == 128 ? 7 : 8), name: "macs_per_cc")
            ;

            // Acts as a lock: from 0, writing 5 takes it; writing 7 while 5 is held leaves 5;
            // writing 0 releases it, since a zero write is never undone.
            Registers.Lock.Define(this)
                .WithValueField(0, 32, out lockValue, writeCallback: (previous, value) =>
                {
                    // The field already holds the written value: a nonzero write while held puts
                    // the held value back.
                    if(value != 0 && previous != 0) lockValue.Value = previous;
                }, name: "LOCK");

            // Coresight ID
            Registers.PeripheralId4.Define(this, 0x4);
            Registers.PeripheralId5.Define(this, 0x0);
            Registers.PeripheralId6.Define(this, 0x0);
            Registers.PeripheralId7.Define(this, 0x0);
            Registers.PeripheralId0.Define(this, 0x80);
            Registers.PeripheralId1.Define(this, 0xB5);
            Registers.PeripheralId2.Define(this, 0xB);
            Registers.PeripheralId3.Define(this, 0x0);
            Registers.ComponentId0.Define(this, 0xD);
            Registers.ComponentId1.Define(this, 0xF0);
            Registers.ComponentId2.Define(this, 0x5);
            Registers.ComponentId3.Define(this, 0xB1);

            // DMA registers
            Registers.BasePointer0.DefineMany(this, BasePointerCount, (register, index) =>
                    register.WithValueField(0, 32, out basePointers[index], FieldMode.Read | FieldMode.Write, name: $"BASEP{index}"), 0x4
            );
        }

        private enum PrivilegeLevel
        {
            User = 0,
            Privileged = 1,
        }

        private enum SecurityLevel
        {
            Secure = 0,
            NonSecure = 1,
        }

        /// <summary>
        /// CMD0 opcodes. Values below 0x100 are operations dispatched in ExecuteCommandStream;
        /// 0x100 and above stage a 16-bit setting through SetRegister.
        /// </summary>
        private enum CommandOpcode : ushort
        {
            OpStop = 0,
            OpIrq = 1,
            OpConv = 2,
            OpDepthwise = 3,
            OpPool = 5,
            OpElementwise = 6,
            OpDmaStart = 0X10,
            OpDmaWait = 0X11,
            OpKernelWait = 0X12,
            OpPmuMask = 0X13,
            SetIfmPadTop = 0X100,
            SetIfmPadLeft = 0X101,
            SetIfmPadRight = 0X102,
            SetIfmPadBottom = 0X103,
            SetIfmDepthM1 = 0X104,
            SetIfmPrecision = 0X105,
            SetIfmUpscale = 0X107,
            SetIfmZeroPoint = 0X109,
            SetIfmWidth0M1 = 0X10A,
            SetIfmHeight0M1 = 0X10B,
            SetIfmHeight1M1 = 0X10C,
            SetIfmIbEnd = 0X10D,
            SetIfmRegion = 0X10F,
            SetOfmWidthM1 = 0X111,
            SetOfmHeightM1 = 0X112,
            SetOfmDepthM1 = 0X113,
            SetOfmPrecision = 0X114,
            SetOfmBlkWidthM1 = 0X115,
            SetOfmBlkHeightM1 = 0X116,
            SetOfmBlkDepthM1 = 0X117,
            SetOfmZeroPoint = 0X118,
            SetOfmWidth0M1 = 0X11A,
            SetOfmHeight0M1 = 0X11B,
            SetOfmHeight1M1 = 0X11C,
            SetOfmRegion = 0X11F,
            SetKernelWidthM1 = 0X120,
            SetKernelHeightM1 = 0X121,
            SetKernelStride = 0X122,
            SetParallelMode = 0X123,
            SetAccFormat = 0X124,
            SetActivation = 0X125,
            SetActivationMin = 0X126,
            SetActivationMax = 0X127,
            SetWeightRegion = 0X128,
            SetScaleRegion = 0X129,
            SetAbStart = 0X12D,
            SetBlockdep = 0X12F,
            SetDma0SrcRegion = 0X130,
            SetDma0DstRegion = 0X131,
            SetIfm2Broadcast = 0X180,
            SetIfm2Scalar = 0X181,
            SetIfm2Precision = 0X185,
            SetIfm2ZeroPoint = 0X189,
            SetIfm2Width0M1 = 0X18A,
            SetIfm2Height0M1 = 0X18B,
            SetIfm2Height1M1 = 0X18C,
            SetIfm2IbStart = 0X18D,
            SetIfm2Region = 0X18F,
        }

        /// <summary>
        /// CMD1 opcodes, all handled by SetPayloadRegister; they share the 10-bit opcode field with
        /// CMD0 but the encoding bits tell them apart, so equal numbers do not clash.
        /// </summary>
        private enum PayloadCommandOpcode : ushort
        {
            SetIfmBase0 = 0X0,
            SetIfmBase1 = 0X1,
            SetIfmBase2 = 0X2,
            SetIfmBase3 = 0X3,
            SetIfmStrideX = 0X4,
            SetIfmStrideY = 0X5,
            SetIfmStrideC = 0X6,
            SetOfmBase0 = 0X10,
            SetOfmBase1 = 0X11,
            SetOfmBase2 = 0X12,
            SetOfmBase3 = 0X13,
            SetOfmStrideX = 0X14,
            SetOfmStrideY = 0X15,
            SetOfmStrideC = 0X16,
            SetWeightBase = 0X20,
            SetWeightLength = 0X21,
            SetScaleBase = 0X22,
            SetScaleLength = 0X23,
            SetOfmScale = 0X24,
            SetOpaScale = 0X25,
            SetOpbScale = 0X26,
            SetDma0Src = 0X30,
            SetDma0Dst = 0X31,
            SetDma0Len = 0X32,
            SetDma0Skip0 = 0X33,
            SetDma0Skip1 = 0X34,
            SetIfm2Base0 = 0X80,
            SetIfm2Base1 = 0X81,
            SetIfm2Base2 = 0X82,
            SetIfm2Base3 = 0X83,
            SetIfm2StrideX = 0X84,
            SetIfm2StrideY = 0X85,
            SetIfm2StrideC = 0X86,
            SetWeight1Base = 0X90,
            SetWeight1Length = 0X91,
            SetScale1Base = 0X92,
            SetScale1Length = 0X93,
        }

        /// <summary>
        /// Byte offsets of the registers within the 0x1000 window.
        /// </summary>
        private enum Registers : long
        {
            Id = 0x0,
            Status = 0x4,
            Command = 0x8,
            Reset = 0xC,
            QueueBase0 = 0x10,
            QueueBase1 = 0x14,
            QueueRead = 0x18,
            QueueConfig = 0x1C,
            QueueSize = 0x20,
            Protection = 0x24,
            Config = 0x28,
            Lock = 0x2C,
            RegionConfig = 0x3C,
            AxiLimit0 = 0x40,
            AxiLimit1 = 0x44,
            AxiLimit2 = 0x48,
            AxiLimit3 = 0x4C,
            /// <summary>
            /// Anchors the DefineMany call in DefineRegisters, which steps 4 bytes per index, so
            /// index i lands at 0x80 + 4i and fills basePointers[i].
            /// </summary>
            BasePointer0 = 0x80,
            BasePointer1 = 0x84,
            BasePointer2 = 0x88,
            BasePointer3 = 0x8C,
            BasePointer4 = 0x90,
            BasePointer5 = 0x94,
            BasePointer6 = 0x98,
            BasePointer7 = 0x9C,
            BasePointer8 = 0xA0,
            BasePointer9 = 0xA4,
            BasePointer10 = 0xA8,
            BasePointer11 = 0xAC,
            BasePointer12 = 0xB0,
            BasePointer13 = 0xB4,
            BasePointer14 = 0xB8,
            BasePointer15 = 0xBC,
            PeripheralId4 = 0xFD0,
            PeripheralId5 = 0xFD4,
            PeripheralId6 = 0xFD8,
            PeripheralId7 = 0xFDC,
            PeripheralId0 = 0xFE0,
            PeripheralId1 = 0xFE4,
            PeripheralId2 = 0xFE8,
            PeripheralId3 = 0xFEC,
            ComponentId0 = 0xFF0,
            ComponentId1 = 0xFF4,
            ComponentId2 = 0xFF8,
            ComponentId3 = 0xFFC,
        }

        /// <summary>
        /// ExecutePool maps the OP_POOL parameters 0, 1 and 2 to these explicitly.
        /// </summary>
        private enum PoolMode
        {
            Max,
            Average,
            ReduceSum,
        }

        /// <summary>
        /// How TryRescale turns an accumulator into an output; ExecutePool picks one per pool mode.
        /// </summary>
        private enum RescaleMode
        {
            None,
            Normal,
            AveragePool,
            ShiftOnly,
        }
        private enum RoundingMode
        {
            DoubleSymmetric,
            DoubleAsymmetric,
            TruncateToZero,
            TruncateToLower,
            Natural,
            Symmetric,
        }

        /// <summary>
        /// Reported in the shram_size field of Config.
        /// </summary>
        private const uint SharedBufferSizeInKilobytes = 48;
        /// <summary>
        /// Sixteen 32-bit BASEP registers, paired low and high into eight 64-bit region bases.
        /// </summary>
        private const uint BasePointerCount = 16;

        private const uint Identifier = 0x10104201;

        /// <summary>
        /// Filled by DefineMany through its out argument; the field initializer allocates the array
        /// so it exists before the constructor calls DefineRegisters.
        /// </summary>
        private readonly IValueRegisterField[] basePointers = new IValueRegisterField[BasePointerCount];

        /// <summary>
        /// Staged command-stream settings. They persist from one run to the next, so a stream sees
        /// values set by an earlier stream, and only Reset discards them.
        /// </summary>
        private CommandRegisterState commandRegisters = new CommandRegisterState();

        /// <summary>
        /// Field handles into Status. irqRaised drives the IRQ line; commandParseError and
        /// busStatus block new runs while set.
        /// </summary>
        private IValueRegisterField irqHistoryMask;
        private IFlagRegisterField commandEndReached;
        private IFlagRegisterField commandParseError;
        private IFlagRegisterField busStatus;
        private IFlagRegisterField irqRaised;
        private IFlagRegisterField isRunning;
        /// <summary>
        /// Handle for the LOCK register, used by its write callback to put a held value back.
        /// </summary>
        private IValueRegisterField lockValue;

        private IValueRegisterField queueBase0;
        private IValueRegisterField queueBase1;
        /// <summary>
        /// QREAD; also serves as the parse position during a run.
        /// </summary>
        private IValueRegisterField queueReadOffset;
        private IValueRegisterField queueSize;

        /// <summary>
        /// Pending levels belong to the Reset register and active ones to Protection; SoftReset
        /// copies pending into active.
        /// </summary>
        private IEnumRegisterField<SecurityLevel> pendingSecurityLevel;
        private IEnumRegisterField<PrivilegeLevel> pendingPrivilegeLevel;
        private IEnumRegisterField<SecurityLevel> activeSecurityLevel;
        private IEnumRegisterField<PrivilegeLevel> activePrivilegeLevel;

        /// <summary>
        /// 128 or 256, checked in the constructor.
        /// </summary>
        private readonly int macsPerCycle;

        /// <summary>
        /// Carries out DMA0 copies over the system bus taken in the constructor.
        /// </summary>
        private readonly DmaEngine dmaEngine;

        /// <summary>
        /// Holder for every value a command stream can stage. Names ending in M1 hold a size minus
        /// one; 16-bit fields come from CMD0 parameters and the wider ones from CMD1 payloads.
        /// </summary>
        private sealed class CommandRegisterState
        {
            public ushort IfmPadTop;
            public ushort IfmPadLeft;
            public ushort IfmPadRight;
            public ushort IfmPadBottom;
            public ushort IfmDepthM1;
            /// <summary>
            /// Bit fields read elsewhere: bit 0 signedness, bits 2..3 element size, bit 6 brick
            /// layout.
            /// </summary>
            public ushort IfmPrecision;
            public ushort IfmUpscale;
            public ushort IfmZeroPoint;
            public ushort IfmWidth0M1;
            public ushort IfmHeight0M1;
            public ushort IfmHeight1M1;
            public ushort IfmIbEnd;
            public ushort IfmRegion;

            public ushort OfmWidthM1;
            public ushort OfmHeightM1;
            public ushort OfmDepthM1;
            /// <summary>
            /// Bit fields read elsewhere: bits 1..2 element size, bit 6 brick layout, bit 8
            /// per-tensor scale, bits 14..15 rounding mode.
            /// </summary>
            public ushort OfmPrecision;
            public ushort OfmBlkWidthM1;
            public ushort OfmBlkHeightM1;
            public ushort OfmBlkDepthM1;
            public ushort OfmZeroPoint;
            public ushort OfmWidth0M1;
            public ushort OfmHeight0M1;
            public ushort OfmHeight1M1;
            public ushort OfmRegion;

            public ushort KernelWidthM1;
            public ushort KernelHeightM1;
            /// <summary>
            /// Packed X and Y stride bits, decoded by GetKernelStrides.
            /// </summary>
            public ushort KernelStride;

            public ushort ParallelMode;
            public ushort AccFormat;
            public ushort Activation;
            public ushort ActivationMin;
            public ushort ActivationMax;
            public ushort WeightRegion;
            public ushort ScaleRegion;

            public ushort AbStart;
            public ushort Blockdep;

            public ushort Dma0SrcRegion;
            public ushort Dma0DstRegion;

            public ushort Ifm2Broadcast;
            public ushort Ifm2Scalar;
            public ushort Ifm2Precision;
            public ushort Ifm2ZeroPoint;
            public ushort Ifm2Width0M1;
            public ushort Ifm2Height0M1;
            public ushort Ifm2Height1M1;
            public ushort Ifm2IbStart;
            public ushort Ifm2Region;

            /// <summary>
            /// 48-bit zero-extended offsets relative to a region base; TryGetBufferAddress adds
            /// base 0 to the region base.
            /// </summary>
            public ulong IfmBase0;
            public ulong IfmBase1;
            public ulong IfmBase2;
            public ulong IfmBase3;
            /// <summary>
            /// Signed 48-bit byte strides, sign-extended to long so negative strides walk
            /// backwards.
            /// </summary>
            public long IfmStrideX;
            public long IfmStrideY;
            public long IfmStrideC;

            public ulong OfmBase0;
            public ulong OfmBase1;
            public ulong OfmBase2;
            public ulong OfmBase3;
            public long OfmStrideX;
            public long OfmStrideY;
            public long OfmStrideC;

            public ulong WeightBase;
            public uint WeightLength;
            public ulong ScaleBase;
            public uint ScaleLength;
            /// <summary>
            /// Per-tensor multiplier, paired with its 6-bit shift, used by Normal rescaling.
            /// </summary>
            public uint OfmScale;
            public byte OfmScaleShift;
            public uint OpaScale;
            public byte OpaScaleShift;
            public uint OpbScale;

            /// <summary>
            /// Source and destination are offsets within the regions named by Dma0SrcRegion and
            /// Dma0DstRegion; Dma0Len is narrowed to int when the request is built.
            /// </summary>
            public ulong Dma0Src;
            public ulong Dma0Dst;
            public ulong Dma0Len;
            public ulong Dma0Skip0;
            public ulong Dma0Skip1;

            public ulong Ifm2Base0;
            public ulong Ifm2Base1;
            public ulong Ifm2Base2;
            public ulong Ifm2Base3;
            public long Ifm2StrideX;
            public long Ifm2StrideY;
            public long Ifm2StrideC;

            public ulong Weight1Base;
            public uint Weight1Length;
            public ulong Scale1Base;
            public uint Scale1Length;
        }

    }
}
