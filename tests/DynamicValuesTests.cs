/*
 * Unit tests fix the observable rules of the stack values. They cover how the IntegerValue
 * operations switch to unsigned work when the right operand has tag 16, and which flag values
 * those operations produce. They also cover how byte, pointer and array-element values widen on
 * load and narrow on store, and that pinned handles give a readable address. Each test builds its
 * values directly, so the expected numbers follow from two's-complement arithmetic on 32-bit ints.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public partial class DynamicValues
{
    public class IntegerValueTests
    {
        /// <summary>
        /// Builds an IntegerValue with its tag set, mostly to 16 so that the operation under test
        /// takes its unsigned path.
        /// </summary>
        private static StackValue Tagged(int value, int tag)
        {
            StackValue result = new IntegerValue(value);
            result.SetTag(tag);
            return result;
        }

        [Fact]
        public void DivideAndModuloAreSignedUnlessTheDivisorHasTag16()
        {
            Assert.Equal(-2, IntegerValue.Divide(new IntegerValue(-8), new IntegerValue(3)).ToInt32());
            Assert.Equal(-2, IntegerValue.Modulo(new IntegerValue(-8), new IntegerValue(3)).ToInt32());
            // Read as unsigned, -8 is 4294967288, and divided by 3 that gives 1431655762 with
            // remainder 2. The signed forms both give -2, because C# truncates toward zero.
            Assert.Equal(1431655762, IntegerValue.Divide(new IntegerValue(-8), Tagged(3, 16)).ToInt32());
            Assert.Equal(2, IntegerValue.Modulo(new IntegerValue(-8), Tagged(3, 16)).ToInt32());
        }

        [Fact]
        public void ZeroDivisorThrowsOnBothPaths()
        {
            Assert.Throws<DivideByZeroException>(() => IntegerValue.Divide(new IntegerValue(7), new IntegerValue(0)));
            Assert.Throws<DivideByZeroException>(() => IntegerValue.Divide(new IntegerValue(7), Tagged(0, 16)));
            Assert.Throws<DivideByZeroException>(() => IntegerValue.Modulo(new IntegerValue(7), new IntegerValue(0)));
            Assert.Throws<DivideByZeroException>(() => IntegerValue.Modulo(new IntegerValue(7), Tagged(0, 16)));
        }

        [Fact]
        public void NorAndNandFlagZeroWithOneAndTopBitWithEight()
        {
            // The result's tag is 1 when the value is zero, 8 when its top bit is set, and 0
            // otherwise. For example, ~(0|0) is -1, ~(-1|5) is 0, and ~(int.MinValue|0) is
            // int.MaxValue.
            StackValue nor = IntegerValue.BitwiseNor(new IntegerValue(0), new IntegerValue(0));
            Assert.Equal(-1, nor.ToInt32());
            Assert.Equal(8, nor.GetTag());
            nor = IntegerValue.BitwiseNor(new IntegerValue(-1), new IntegerValue(5));
            Assert.Equal(0, nor.ToInt32());
            Assert.Equal(1, nor.GetTag());
            nor = IntegerValue.BitwiseNor(new IntegerValue(int.MinValue), new IntegerValue(0));
            Assert.Equal(int.MaxValue, nor.ToInt32());
            Assert.Equal(0, nor.GetTag());
            StackValue nand = IntegerValue.BitwiseNand(new IntegerValue(-1), new IntegerValue(-1));
            Assert.Equal(0, nand.ToInt32());
            Assert.Equal(1, nand.GetTag());
            nand = IntegerValue.BitwiseNand(new IntegerValue(0), new IntegerValue(5));
            Assert.Equal(-1, nand.ToInt32());
            Assert.Equal(8, nand.GetTag());
        }

        [Fact]
        public void ShiftRightIsLogicalWithTag16AndCountsUseFiveBits()
        {
            Assert.Equal(-4, IntegerValue.ShiftRight(new IntegerValue(-8), new IntegerValue(1)).ToInt32());
            // Tag 16 shifts in zeros: 0xFFFFFFF8 >> 1 is 0x7FFFFFFC, that is 2147483644. A count
            // of 33 is masked to 33 & 31 = 1.
            Assert.Equal(2147483644, IntegerValue.ShiftRight(new IntegerValue(-8), Tagged(1, 16)).ToInt32());
            Assert.Equal(2147483644, IntegerValue.ShiftRight(new IntegerValue(-8), Tagged(33, 16)).ToInt32());
            Assert.Equal(2, IntegerValue.ShiftLeft(new IntegerValue(1), new IntegerValue(33)).ToInt32());
        }

        [Fact]
        public void CompareGivesFlagsSignedOrUnsigned()
        {
            // Compare returns its flags as the value, not the tag: 8 for less, 0 for greater and 1
            // for equal. With tag 16, -1 is 0xFFFFFFFF and compares greater than 1.
            Assert.Equal(8, IntegerValue.Compare(new IntegerValue(-1), new IntegerValue(1)).ToInt32());
            Assert.Equal(0, IntegerValue.Compare(new IntegerValue(-1), Tagged(1, 16)).ToInt32());
            Assert.Equal(0, IntegerValue.Compare(new IntegerValue(1), new IntegerValue(-1)).ToInt32());
            Assert.Equal(8, IntegerValue.Compare(new IntegerValue(1), Tagged(-1, 16)).ToInt32());
            Assert.Equal(1, IntegerValue.Compare(new IntegerValue(5), new IntegerValue(5)).ToInt32());
            Assert.Equal(1, IntegerValue.Compare(new IntegerValue(5), Tagged(5, 16)).ToInt32());
        }

        [Fact]
        public void NarrowingKeepsTheLowBitsAndFlagsOverflowWithFour()
        {
            StackValue narrowed = IntegerValue.NarrowToInt32(new Int64Value(0x100000005L));
            Assert.Equal(5, narrowed.ToInt32());
            Assert.Equal(4, narrowed.GetTag());
            // Flag 4 marks a value that did not fit, as when 0x100000005 loses its high word and
            // gives 5. A negative int is flagged as well, while int.MaxValue is not.
            narrowed = IntegerValue.NarrowToInt32(new IntegerValue(-1));
            Assert.Equal(-1, narrowed.ToInt32());
            Assert.Equal(4, narrowed.GetTag());
            narrowed = IntegerValue.NarrowToInt32(new IntegerValue(int.MaxValue));
            Assert.Equal(0, narrowed.GetTag());
            // Without tag 16 the byte range is -128..127, so 200 is flagged and 127 is not. With
            // tag 16 the range is 0..255, and 300 keeps its low byte 44 (300 - 256) with flag 4.
            narrowed = ByteValue.NarrowToByte(Tagged(200, 16));
            Assert.Equal(200, narrowed.ToInt32());
            Assert.Equal(0, narrowed.GetTag());
            narrowed = ByteValue.NarrowToByte(new IntegerValue(200));
            Assert.Equal(200, narrowed.ToInt32());
            Assert.Equal(4, narrowed.GetTag());
            narrowed = ByteValue.NarrowToByte(Tagged(300, 16));
            Assert.Equal(44, narrowed.ToInt32());
            Assert.Equal(4, narrowed.GetTag());
            Assert.Equal(0, ByteValue.NarrowToByte(new IntegerValue(127)).GetTag());
        }
    }

    public class ByteValueTests
    {
        [Fact]
        public void ByteIsZeroExtendedExceptThroughToSByte()
        {
            StackValue value = new ByteValue(200);
            // ToSByte reinterprets the byte's bits, so 200 reads as -56, while the other reads
            // widen it to the int 200. SetValue stores 7 back as a byte.
            Assert.Equal(-56, value.ToSByte());
            Assert.Equal(200, value.ToInt32());
            Assert.Equal(200L, value.ToInt64());
            Assert.Equal(200, value.ToValueBase().GetValue());
            value.SetValue(7);
            Assert.Equal((byte)7, value.GetValue());
        }
    }

    public class PointerValueTests
    {
        [Fact]
        public unsafe void BoxedPointerLoadsAsNativeInt()
        {
            // Pointer.Box wraps the unmanaged address so it can be held as an object. The value
            // loads as IntPtr, and ToInt32 keeps only the low 32 bits of 0x123456789A, which are
            // 0x3456789A.
            StackValue value = new PointerValue(Pointer.Box((void*)0x123456789AL, typeof(int*)), typeof(int*));
            ValueBase native = value.ToValueBase();
            Assert.Equal(typeof(IntPtr), native.GetValueType());
            Assert.Equal(new IntPtr(0x123456789AL), native.GetValue());
            Assert.Equal(0x123456789AL, value.ToInt64());
            Assert.Equal(0x3456789A, value.ToInt32());
            Assert.True(value.ToBoolean());
            native.SetValue(new IntPtr(0x20));
            Assert.Equal(0x20L, native.ToInt64());
            // A null boxed pointer reads as address 0 and therefore as false.
            StackValue empty = new PointerValue(null, typeof(int*));
            Assert.Equal(0L, empty.ToInt64());
            Assert.False(empty.ToBoolean());
        }
    }

    public class ArrayElementRefTests
    {
        [Fact]
        public void ElementsLoadWidenedAsTheStackDoes()
        {
            Assert.Equal(200, new ArrayElementRef(new byte[] { 200 }, 0).ToInt32());
            Assert.Equal(-56L, new ArrayElementRef(new sbyte[] { -56 }, 0).ToInt64());
            // A uint element widens to int, so 0xFFFFFFFF loads as -1 for both ToInt32 and
            // ToInt64. A long element, by contrast, keeps all 64 bits.
            StackValue word = new ArrayElementRef(new uint[] { 0xFFFFFFFF }, 0);
            Assert.Equal(-1, word.ToInt32());
            Assert.Equal(-1L, word.ToInt64());
            StackValue wide = new ArrayElementRef(new long[] { 0, 0x100000005L }, 1);
            Assert.Equal(0x100000005L, wide.ToInt64());
            Assert.Equal(5, wide.ToInt32());
        }

        [Fact]
        public void StoresNarrowToTheElementTypeOrThrowOverflow()
        {
            byte[] bytes = { 1, 2 };
            new ArrayElementRef(bytes, 1).SetValue(7);
            Assert.Equal(new byte[] { 1, 7 }, bytes);
            // The store of 300 must throw before it writes anything, so the array still holds 7
            // afterwards.
            Assert.Throws<OverflowException>(() => new ArrayElementRef(bytes, 1).SetValue(300));
            Assert.Equal(new byte[] { 1, 7 }, bytes);
            char[] chars = { 'x' };
            // A char element takes the int 65 as the character code for 'A'.
            new ArrayElementRef(chars, 0).SetValue(65);
            Assert.Equal('A', chars[0]);
        }
    }

    public class PinnedHandlesTests
    {
        [Fact]
        public void PinObjectReturnsTheAddressUntilDispose()
        {
            PinnedHandles handles = new PinnedHandles();
            IntPtr address = handles.PinObject(new int[] { 11, 22 });
            // The address points at the pinned array's first element, so the second element is 4
            // bytes further on.
            Assert.Equal(11, Marshal.ReadInt32(address));
            Assert.Equal(22, Marshal.ReadInt32(address, 4));
            // An array of references is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => handles.PinObject(new object[1]));
            handles.Dispose();
            // A second Dispose must not throw.
            handles.Dispose();
        }
    }
}
