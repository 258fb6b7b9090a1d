/*
 * Integer arithmetic, bitwise and comparison helpers and a set of typed stack values for an
 * evaluator of dynamic values. The static helpers read both operands through the StackValue
 * conversion methods, choose signed or unsigned handling by testing bit 16 of one operand's tag,
 * and return new IntegerValue results, sometimes with a new tag of flag bits. The value classes
 * wrap a byte, a reflection pointer, an array element or a native integer behind the same
 * GetValue, SetValue and Clone surface. NativeIntValue keeps a platform-sized inner value and
 * forwards its numeric conversions to it, and PinnedHandles keeps objects pinned until it is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class DynamicValues
{
    private sealed partial class IntegerValue : ValueBase
    {
        /// <summary>
        /// Only the right operand's tag picks the mode. With bit 16 set, both sides divide as
        /// unsigned, so -7 / 2 gives 0xFFFFFFF9 / 2 = 0x7FFFFFFC. Without it, they divide as signed
        /// and -7 / 2 gives -3. A zero divisor throws DivideByZeroException on either path.
        /// </summary>
        public static StackValue Divide(StackValue left, StackValue right)
        {
            if ((right.GetTag() & 16) != 0)
            {
                return new IntegerValue((int)(left.ToUInt32() / right.ToUInt32()));
            }

            return new IntegerValue(left.ToInt32() / right.ToInt32());
        }

        /// <summary>
        /// The mode is chosen as in Divide. As signed, -7 % 2 gives -1, because the remainder takes
        /// the dividend's sign. As unsigned, 0xFFFFFFF9 % 2 gives 1.
        /// </summary>
        public static StackValue Modulo(StackValue left, StackValue right)
        {
            if ((right.GetTag() & 16) != 0)
            {
                return new IntegerValue((int)(left.ToUInt32() % right.ToUInt32()));
            }

            return new IntegerValue(left.ToInt32() % right.ToInt32());
        }

        public static StackValue BitwiseNor(StackValue left, StackValue right)
        {
            // This is NOT OR by De Morgan's law. For example, 0x0F and 0xF0 give 0xFFFFFF00.
            uint result = ~left.ToUInt32() & ~right.ToUInt32();
            IntegerValue value = new IntegerValue((int)result);
            int flags = 0;
            // The tag records bit 1 for a zero result or bit 8 when the top bit is set. These bits
            // replace whatever tag the new value had.
            if (result == 0u)
            {
                flags |= 1;
            }
            else if ((result >> 31) != 0u)
            {
                flags |= 8;
            }

            value.SetTag(flags);
            return value;
        }

        public static StackValue BitwiseNand(StackValue left, StackValue right)
        {
            // This is NOT AND by De Morgan's law. A result of zero only occurs when both operands
            // are all ones.
            uint result = ~left.ToUInt32() | ~right.ToUInt32();
            IntegerValue value = new IntegerValue((int)result);
            int flags = 0;
            if (result == 0u)
            {
                flags |= 1;
            }
            else if ((result >> 31) != 0u)
            {
                flags |= 8;
            }

            value.SetTag(flags);
            return value;
        }

        /// <summary>
        /// Only the low five bits of the count are used, so a count of 33 shifts by 1. An unsigned
        /// count tag gives a logical shift that fills with zeros. Otherwise the shift is
        /// arithmetic, so -8 &gt;&gt; 1 gives -4.
        /// </summary>
        public static StackValue ShiftRight(StackValue value, StackValue count)
        {
            if ((count.GetTag() & 16) != 0)
            {
                return new IntegerValue((int)(value.ToUInt32() >> (count.ToInt32() & 31)));
            }

            return new IntegerValue(value.ToInt32() >> (count.ToInt32() & 31));
        }

        public static StackValue ShiftLeft(StackValue value, StackValue count)
        {
            // Left shift is the same for signed and unsigned operands, so no tag test is needed.
            // The count is masked to five bits as in ShiftRight.
            return new IntegerValue(value.ToInt32() << (count.ToInt32() & 31));
        }

        /// <summary>
        /// The flags come back as the integer value itself, not as a tag. The value is 1 when the
        /// operands are equal, 8 when left is below right, and 0 when left is above. For the pair
        /// 0xFFFFFFFF and 1, the unsigned path gives 0 but the signed path (-1 against 1) gives 8.
        /// </summary>
        public static StackValue Compare(StackValue left, StackValue right)
        {
            int flags = 0;
            if ((right.GetTag() & 16) != 0)
            {
                uint leftValue = left.ToUInt32();
                uint rightValue = right.ToUInt32();
                if (leftValue == rightValue)
                {
                    flags |= 1;
                }
                else if (leftValue < rightValue)
                {
                    flags |= 8;
                }
            }
            else
            {
                int leftValue = left.ToInt32();
                int rightValue = right.ToInt32();
                if (leftValue == rightValue)
                {
                    flags |= 1;
                }
                else if (leftValue < rightValue)
                {
                    flags |= 8;
                }
            }

            return new IntegerValue(flags);
        }

        public static StackValue NarrowToInt32(StackValue value)
        {
            ulong raw = value.ToUInt64();
            int flags = 0;
            // Bit 4 is set when the 64-bit reading does not fit a non-negative int. For example,
            // 0x80000000 sets it and truncates to int.MinValue.
            if (raw > int.MaxValue)
            {
                flags |= 4;
            }

            StackValue result = new IntegerValue((int)raw);
            result.SetTag(flags);
            return result;
        }
    }

    private sealed partial class PointerValue : StackValue
    {
        private object boxed;

        private Type valueType;

        /// <summary>
        /// A boxed System.Reflection.Pointer is turned back into its raw address. A null box
        /// becomes a zero native integer.
        /// </summary>
        public override unsafe ValueBase ToValueBase()
        {
            IntPtr pointer;
            if (boxed != null)
            {
                pointer = new IntPtr(Pointer.Unbox(boxed));
            }
            else
            {
                pointer = IntPtr.Zero;
            }

            return new NativeIntValue(pointer);
        }

        public override Type GetValueType()
        {
            return valueType;
        }

        public override StackValue Clone()
        {
            // The clone shares the same boxed pointer object and type.
            return new PointerValue(boxed, valueType);
        }

        public override object GetValue()
        {
            return boxed;
        }

        public override void SetValue(object value)
        {
            boxed = value;
        }
    }

    private sealed class ByteValue : StackValue
    {
        private byte byteValue;

        public ByteValue(byte value)
        {
            byteValue = value;
        }

        public override Type GetValueType()
        {
            return typeof(byte);
        }

        public override StackValue Clone()
        {
            return new ByteValue(byteValue);
        }

        public override object GetValue()
        {
            return byteValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToByte throws OverflowException for numbers outside 0 to 255, such as 300.
            byteValue = Convert.ToByte(value);
        }

        public override ValueBase ToValueBase()
        {
            // The byte widens to an IntegerValue, so 200 stays 200.
            return new IntegerValue(ToInt32());
        }

        public override sbyte ToSByte()
        {
            // The cast reinterprets the bits, so 200 becomes -56.
            return (sbyte)byteValue;
        }

        public override byte ToByte()
        {
            return byteValue;
        }

        public override short ToInt16()
        {
            return byteValue;
        }

        public override ushort ToUInt16()
        {
            return byteValue;
        }

        public override int ToInt32()
        {
            return byteValue;
        }

        public override uint ToUInt32()
        {
            return byteValue;
        }

        /// <summary>
        /// The overflow test depends on the operand's own tag. With bit 16 set, values above 255
        /// set bit 4. Otherwise values above 127 set it, so 200 flags overflow. The result still
        /// holds the truncated byte, 200, widened into an IntegerValue.
        /// </summary>
        public static StackValue NarrowToByte(StackValue value)
        {
            ulong raw = value.ToUInt64();
            int flags = 0;
            if ((value.GetTag() & 16) != 0)
            {
                if (raw > byte.MaxValue)
                {
                    flags |= 4;
                }
            }
            else if (raw > (ulong)sbyte.MaxValue)
            {
                flags |= 4;
            }

            StackValue result = new IntegerValue((byte)raw);
            result.SetTag(flags);
            return result;
        }
    }

    private sealed class SlotDescriptor
    {
        private byte kind;

        private int size;

        private int offset;

        public byte GetKind()
        {
            return kind;
        }

        public int GetSize()
        {
            return size;
        }

        public int GetOffset()
        {
            return offset;
        }
    }

    /// <summary>
    /// Refers to one slot of an array by index, so reads and writes go to the live array. Clones
    /// point at the same array and slot.
    /// </summary>
    private sealed class ArrayElementRef : FieldBackedValueBase
    {
        private Array array;

        private int index;

        public ArrayElementRef(Array array, int index)
        {
            this.array = array;
            this.index = index;
        }

        public override Type GetValueType()
        {
            return array.GetType().GetElementType();
        }

        public override StackValue Clone()
        {
            return new ArrayElementRef(array, index);
        }

        public override object GetValue()
        {
            return array.GetValue(index);
        }

        /// <summary>
        /// The incoming value is first converted to the array's primitive element type. A boxed int
        /// can then be stored in a byte[] or long[] where Array.SetValue would reject the
        /// mismatched box. Out-of-range values throw OverflowException, and other element types
        /// pass through unchanged.
        /// </summary>
        public override void SetValue(object value)
        {
            switch (Type.GetTypeCode(GetValueType()))
            {
            case TypeCode.Char:
                value = Convert.ToChar(value);
                break;
            case TypeCode.SByte:
                value = Convert.ToSByte(value);
                break;
            case TypeCode.Byte:
                value = Convert.ToByte(value);
                break;
            case TypeCode.Int16:
                value = Convert.ToInt16(value);
                break;
            case TypeCode.UInt16:
                value = Convert.ToUInt16(value);
                break;
            case TypeCode.Int32:
                value = Convert.ToInt32(value);
                break;
            case TypeCode.UInt32:
                value = Convert.ToUInt32(value);
                break;
            case TypeCode.Int64:
                value = Convert.ToInt64(value);
                break;
            case TypeCode.UInt64:
                value = Convert.ToUInt64(value);
                break;
            }

            array.SetValue(value, index);
        }
    }

    /// <summary>
    /// Each pinned object keeps a fixed address until Dispose frees every handle.
    /// </summary>
    private sealed class PinnedHandles : IDisposable
    {
        private List<GCHandle> handles = new List<GCHandle>();

        public IntPtr PinObject(object value)
        {
            // GCHandle.Alloc with Pinned throws ArgumentException for objects that are not
            // blittable. In that case nothing is added to the list.
            GCHandle handle = GCHandle.Alloc(value, GCHandleType.Pinned);
            handles.Add(handle);
            return handle.AddrOfPinnedObject();
        }

        public void Dispose()
        {
            foreach (GCHandle handle in handles)
            {
                handle.Free();
            }

            // Clearing the list makes a second Dispose call do nothing instead of freeing the same
            // handles twice.
            handles.Clear();
        }
    }

    private sealed partial class NativeIntValue : ValueBase
    {
        private IntPtr nativeValue;

        /// <summary>
        /// This holds the pointer as a 32-bit or 64-bit integer value, matching the process's
        /// pointer size. The numeric conversions below delegate to it.
        /// </summary>
        private StackValue inner;

        public NativeIntValue(IntPtr value)
        {
            nativeValue = value;
            inner = CreateFromPointer(nativeValue);
        }

        private static StackValue CreateFromPointer(IntPtr value)
        {
            if (IntPtr.Size == 4)
            {
                return new IntegerValue(value.ToInt32());
            }

            return new Int64Value(value.ToInt64());
        }

        public override Type GetValueType()
        {
            return typeof(IntPtr);
        }

        public override StackValue Clone()
        {
            return new NativeIntValue(nativeValue);
        }

        public override object GetValue()
        {
            return nativeValue;
        }

        public override void SetValue(object value)
        {
            // The argument must be a boxed IntPtr, or the cast throws InvalidCastException. The
            // inner value is rebuilt so the conversions stay in step with the new pointer.
            nativeValue = (IntPtr)value;
            inner = CreateFromPointer(nativeValue);
        }

        /// <summary>
        /// Truthiness is tested on the raw pointer and does not go through the inner value.
        /// </summary>
        public override bool ToBoolean()
        {
            return nativeValue != IntPtr.Zero;
        }

        public override sbyte ToSByte()
        {
            return inner.ToSByte();
        }

        public override short ToInt16()
        {
            return inner.ToInt16();
        }

        public override int ToInt32()
        {
            return inner.ToInt32();
        }

        public override long ToInt64()
        {
            return inner.ToInt64();
        }

        public override byte ToByte()
        {
            return inner.ToByte();
        }

        public override ushort ToUInt16()
        {
            return inner.ToUInt16();
        }

        public override uint ToUInt32()
        {
            return inner.ToUInt32();
        }

        public override ulong ToUInt64()
        {
            return inner.ToUInt64();
        }

        public override float ToSingle()
        {
            return inner.ToSingle();
        }
    }
}
