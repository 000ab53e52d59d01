// Stand-in for the emulator host's register framework (the host framework can't be had). A
// register with no fields reads its reset value; otherwise it reads its fields, or a field's
// value provider where one is given. A write sets the writable fields, then calls each writable
// field's callback with (previous, written) value, then the register's own write callback.
using Pelvito.Renode.Peripherals.Bus;

namespace Pelvito.Renode.Core.Structure.Registers
{
    /// <summary>
    /// Only Read and Write exist in this stub, while the host's FieldMode also has modes such as
    /// read-to-clear and write-one-to-clear, each with its own read and write effect.
    /// </summary>
    [Flags]
    public enum FieldMode
    {
        Read = 1,
        Write = 2,
    }

    public interface IValueRegisterField
    {
        ulong Value { get; set; }
    }

    public interface IFlagRegisterField
    {
        bool Value { get; set; }
    }

    public interface IEnumRegisterField<TEnum>
    {
        TEnum Value { get; set; }
    }

    public static class RegisterDefinitions
    {
        public static DoubleWordRegister Define(this Enum register, BasicDoubleWordPeripheral owner, uint resetValue = 0)
        {
            var defined = new DoubleWordRegister(resetValue);
            owner.RegistersCollection.Add(Convert.ToInt64(register), defined);
            return defined;
        }

        public static void DefineMany(this Enum first, BasicDoubleWordPeripheral owner, uint count, Action<DoubleWordRegister, int> setup, uint stepInBytes)
        {
            for(var index = 0; index < count; ++index)
            {
                var defined = new DoubleWordRegister(0);
                owner.RegistersCollection.Add(Convert.ToInt64(first) + index * stepInBytes, defined);
                setup(defined, index);
            }
        }

        public static TRegister WithEnumField<TRegister, TEnum>(this TRegister register, int position, int width, out IEnumRegisterField<TEnum> field,
            FieldMode mode = FieldMode.Read | FieldMode.Write, string name = null)
            where TRegister : DoubleWordRegister where TEnum : struct, Enum
        {
            var enumField = new EnumField<TEnum>();
            register.AddField(enumField, position, width, mode, null, null);
            field = enumField;
            return register;
        }
    }

    public class DoubleWordRegister
    {
        public DoubleWordRegister(uint resetValue)
        {
            this.resetValue = resetValue;
        }

        public DoubleWordRegister WithValueField(int position, int width, out IValueRegisterField field, FieldMode mode = FieldMode.Read | FieldMode.Write,
            Action<ulong, ulong> writeCallback = null, Func<ulong, ulong> valueProviderCallback = null, string name = null)
        {
            var valueField = new Field();
            field = valueField;
            return AddField(valueField, position, width, mode, writeCallback, valueProviderCallback);
        }

        public DoubleWordRegister WithValueField(int position, int width, FieldMode mode = FieldMode.Read | FieldMode.Write,
            Action<ulong, ulong> writeCallback = null, Func<ulong, ulong> valueProviderCallback = null, string name = null)
        {
            return WithValueField(position, width, out _, mode, writeCallback, valueProviderCallback, name);
        }

        public DoubleWordRegister WithFlag(int position, out IFlagRegisterField field, FieldMode mode = FieldMode.Read | FieldMode.Write, string name = null)
        {
            var flagField = new Field();
            field = flagField;
            return AddField(flagField, position, 1, mode, null, null);
        }

        public DoubleWordRegister WithFlag(int position, FieldMode mode = FieldMode.Read | FieldMode.Write,
            Action<bool, bool> writeCallback = null, Func<bool, bool> valueProviderCallback = null, string name = null)
        {
            return AddField(new Field(), position, 1, mode,
                writeCallback == null ? null : (previous, written) => writeCallback(previous != 0, written != 0),
                valueProviderCallback == null ? null : value => valueProviderCallback(value != 0) ? 1UL : 0UL);
        }

        /// <summary>
        /// In this stub WithTag, WithTaggedFlag and WithReservedBits ignore their arguments and add
        /// no field, so nothing stores those bits or logs access to them; the host framework
        /// defines fields for them.
        /// </summary>
        public DoubleWordRegister WithTag(string name, int position, int width) => this;

        public DoubleWordRegister WithTaggedFlag(string name, int position) => this;

        public DoubleWordRegister WithReservedBits(int position, int width) => this;

        public DoubleWordRegister WithWriteCallback(Action<uint, uint> callback)
        {
            writeCallback = callback;
            return this;
        }

        public uint Read()
        {
            if(fields.Count == 0)
            {
                return resetValue;
            }
            var value = 0UL;
            foreach(var field in fields)
            {
                value |= (field.ValueProvider?.Invoke(field.Value) ?? field.Value) << field.Position;
            }
            return (uint)value;
        }

        public void Write(uint value)
        {
            var previousRegisterValue = Read();
            var writable = fields.Where(field => field.Mode.HasFlag(FieldMode.Write)).ToList();
            var previous = writable.Select(field => field.Value).ToList();
            foreach(var field in writable)
            {
                field.Value = value >> field.Position;
            }
            for(var index = 0; index < writable.Count; ++index)
            {
                writable[index].WriteCallback?.Invoke(previous[index], value >> writable[index].Position & writable[index].Mask);
            }
            writeCallback?.Invoke(previousRegisterValue, value);
        }

        public void Reset()
        {
            foreach(var field in fields)
            {
                field.Value = resetValue >> field.Position;
            }
        }

        internal DoubleWordRegister AddField(Field field, int position, int width, FieldMode mode, Action<ulong, ulong> writeCallback, Func<ulong, ulong> valueProvider)
        {
            field.Position = position;
            field.Mask = (1UL << width) - 1;
            field.Mode = mode;
            field.WriteCallback = writeCallback;
            field.ValueProvider = valueProvider;
            field.Value = resetValue >> position;
            fields.Add(field);
            return this;
        }

        private readonly List<Field> fields = new List<Field>();
        private readonly uint resetValue;
        private Action<uint, uint> writeCallback;
    }

    internal class Field : IValueRegisterField, IFlagRegisterField
    {
        public ulong Value
        {
            get => value;
            set => this.value = value & Mask;
        }

        bool IFlagRegisterField.Value
        {
            get => value != 0;
            set => Value = value ? 1UL : 0UL;
        }

        public int Position;
        public ulong Mask;
        public FieldMode Mode;
        public Action<ulong, ulong> WriteCallback;
        public Func<ulong, ulong> ValueProvider;

        private ulong value;
    }

    internal class EnumField<TEnum> : Field, IEnumRegisterField<TEnum> where TEnum : struct, Enum
    {
        TEnum IEnumRegisterField<TEnum>.Value
        {
            get => (TEnum)Enum.ToObject(typeof(TEnum), Value);
            set => Value = Convert.ToUInt64(value);
        }
    }
}
