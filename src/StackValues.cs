/*
 * Models evaluation-stack values as a class hierarchy in which each value carries an integer tag
 * and can be read at any primitive width. StackValue routes every conversion through ToValueBase,
 * and ValueBase ends that chain by returning itself. IntegerValue and Int64Value hold the data and
 * convert with C# casts. FieldBackedValueBase serves values stored elsewhere: it reads them
 * through GetValue and widens the result into a new IntegerValue or Int64Value, so its conversions
 * go through that fresh copy.
 */
using System;

public partial class DynamicValues
{
    private abstract class StackValue
    {
        /// <summary>
        /// Starts at 0 on every new instance. Callers set flags in it, such as 16, which makes the
        /// IntegerValue operations treat an operand as unsigned.
        /// </summary>
        private int tag;

        public int GetTag()
        {
            return tag;
        }

        public void SetTag(int value)
        {
            tag = value;
        }

        public abstract Type GetValueType();

        public abstract StackValue Clone();

        public abstract object GetValue();

        public abstract void SetValue(object value);

        /// <summary>
        /// Each default conversion below calls this and converts its result, so a subclass only has
        /// to supply ToValueBase unless it can convert more directly.
        /// </summary>
        public abstract ValueBase ToValueBase();

        public virtual bool ToBoolean()
        {
            return ToValueBase().ToBoolean();
        }

        public virtual sbyte ToSByte()
        {
            return ToValueBase().ToSByte();
        }

        public virtual byte ToByte()
        {
            return ToValueBase().ToByte();
        }

        public virtual short ToInt16()
        {
            return ToValueBase().ToInt16();
        }

        public virtual ushort ToUInt16()
        {
            return ToValueBase().ToUInt16();
        }

        public virtual int ToInt32()
        {
            return ToValueBase().ToInt32();
        }

        public virtual uint ToUInt32()
        {
            return ToValueBase().ToUInt32();
        }

        public virtual long ToInt64()
        {
            return ToValueBase().ToInt64();
        }

        public virtual ulong ToUInt64()
        {
            return ToValueBase().ToUInt64();
        }

        public virtual float ToSingle()
        {
            return ToValueBase().ToSingle();
        }
    }

    private abstract class ValueBase : StackValue
    {
        /// <summary>
        /// Returning this makes the base-class conversions call themselves without end, so every
        /// ValueBase subclass must override all ten To* methods, as IntegerValue and Int64Value do.
        /// </summary>
        public override ValueBase ToValueBase()
        {
            return this;
        }
    }

    private sealed partial class IntegerValue
    {
        private int intValue;

        public IntegerValue(int value)
        {
            intValue = value;
        }

        public override Type GetValueType()
        {
            return typeof(int);
        }

        /// <summary>
        /// Copies only the value, so the clone's tag starts at 0.
        /// </summary>
        public override StackValue Clone()
        {
            return new IntegerValue(intValue);
        }

        public override object GetValue()
        {
            return intValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToInt32 checks the range, so a boxed long above int.MaxValue throws
            // OverflowException instead of being truncated, and a double is rounded.
            intValue = Convert.ToInt32(value);
        }

        public override bool ToBoolean()
        {
            return intValue != 0;
        }

        public override sbyte ToSByte()
        {
            // Casts are unchecked by default and keep the low bits, so 200 becomes -56.
            return (sbyte)intValue;
        }

        public override byte ToByte()
        {
            return (byte)intValue;
        }

        public override short ToInt16()
        {
            return (short)intValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)intValue;
        }

        public override int ToInt32()
        {
            return intValue;
        }

        public override uint ToUInt32()
        {
            return (uint)intValue;
        }

        public override long ToInt64()
        {
            return intValue;
        }

        public override ulong ToUInt64()
        {
            // Sign-extends, so -1 reads back as 0xFFFFFFFFFFFFFFFF.
            return (ulong)intValue;
        }

        public override float ToSingle()
        {
            // An int above 2^24 can round: 16777217 becomes 16777216.0f.
            return intValue;
        }
    }

    private sealed class Int64Value : ValueBase
    {
        private long longValue;

        public Int64Value(long value)
        {
            longValue = value;
        }

        public override Type GetValueType()
        {
            return typeof(long);
        }

        public override StackValue Clone()
        {
            return new Int64Value(longValue);
        }

        public override object GetValue()
        {
            return longValue;
        }

        public override void SetValue(object value)
        {
            longValue = Convert.ToInt64(value);
        }

        public override bool ToBoolean()
        {
            return longValue != 0L;
        }

        public override sbyte ToSByte()
        {
            return (sbyte)longValue;
        }

        public override byte ToByte()
        {
            return (byte)longValue;
        }

        public override short ToInt16()
        {
            return (short)longValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)longValue;
        }

        public override int ToInt32()
        {
            // Keeps the low 32 bits, so 0x100000005 reads as 5.
            return (int)longValue;
        }

        public override uint ToUInt32()
        {
            return (uint)longValue;
        }

        public override long ToInt64()
        {
            return longValue;
        }

        public override ulong ToUInt64()
        {
            return (ulong)longValue;
        }

        public override float ToSingle()
        {
            return longValue;
        }
    }

    private sealed partial class PointerValue
    {
        /// <summary>
        /// A null boxed pointer is accepted, and it later reads as 0 and false.
        /// </summary>
        public PointerValue(object boxed, Type valueType)
        {
            this.boxed = boxed;
            this.valueType = valueType;
        }
    }

    private abstract class FieldBackedValueBase : StackValue
    {
        public override ValueBase ToValueBase()
        {
            // Loads widen as the stack does: 64-bit integers stay 64-bit (ulong keeps its bits),
            // every other integer, char or bool becomes an int, so uint 0xFFFFFFFF reads as -1.
            object value = GetValue();
            switch (Type.GetTypeCode(GetValueType()))
            {
            case TypeCode.Int64:
                // Unboxing must name the exact boxed type, so a ulong is unboxed as ulong first
                // and then reinterpreted as long: 0xFFFFFFFFFFFFFFFF becomes -1.
                return new Int64Value((long)value);
            case TypeCode.UInt64:
                return new Int64Value((long)(ulong)value);
            }

            // Convert.ToInt64 accepts any boxed integer, char or bool, while a direct (int) unbox
            // would throw for anything but a boxed int. The cast to int then keeps the low 32
            // bits.
            return new IntegerValue((int)Convert.ToInt64(value));
        }
    }
}
