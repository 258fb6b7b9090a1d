/*
 * Parses two integers from the command line and prints what each integer stack operation makes of
 * them. Where an operation has an unsigned form, it runs a second time with a copy of the right
 * operand tagged 16. Each operation runs as a lambda through Print, so when one operation fails,
 * the failure is reported and the rest still run.
 */
using System;

public partial class DynamicValues
{
    public static void Main(string[] args)
    {
        int first;
        int second;
        if (args.Length != 2 || !int.TryParse(args[0], out first) || !int.TryParse(args[1], out second))
        {
            Console.WriteLine("usage: dotnet run --project example -- <integer> <integer>");
            return;
        }

        StackValue left = new IntegerValue(first);
        StackValue right = new IntegerValue(second);
        // This is a separate instance, so right keeps tag 0. Tag 16 selects the unsigned path:
        // with "-8 3", Divide gives -2 but the unsigned form gives 1431655762.
        StackValue unsignedRight = new IntegerValue(second);
        unsignedRight.SetTag(16);
        Print("Divide", () => IntegerValue.Divide(left, right));
        Print("Divide unsigned", () => IntegerValue.Divide(left, unsignedRight));
        Print("Modulo", () => IntegerValue.Modulo(left, right));
        Print("Modulo unsigned", () => IntegerValue.Modulo(left, unsignedRight));
        Print("BitwiseNor", () => IntegerValue.BitwiseNor(left, right));
        Print("BitwiseNand", () => IntegerValue.BitwiseNand(left, right));
        Print("ShiftLeft", () => IntegerValue.ShiftLeft(left, right));
        Print("ShiftRight arithmetic", () => IntegerValue.ShiftRight(left, right));
        Print("ShiftRight logical", () => IntegerValue.ShiftRight(left, unsignedRight));
        Print("Compare signed", () => IntegerValue.Compare(left, right));
        Print("Compare unsigned", () => IntegerValue.Compare(left, unsignedRight));
        Print("NarrowToInt32", () => IntegerValue.NarrowToInt32(left));
        Print("NarrowToByte", () => ByteValue.NarrowToByte(left));
        Print("byte[] store", () =>
        {
            StackValue element = new ArrayElementRef(new byte[1], 0);
            // GetValue yields a boxed int, and the byte element store throws OverflowException for
            // values outside 0..255, which Print reports.
            element.SetValue(left.GetValue());
            return element;
        });
    }

    private static void Print(string name, Func<StackValue> operation)
    {
        // ArithmeticException covers both DivideByZeroException and OverflowException, which are
        // the failures these operations raise.
        try
        {
            StackValue result = operation();
            Console.WriteLine("{0}: {1} (flags {2})", name, result.ToInt32(), result.GetTag());
        }
        catch (ArithmeticException e)
        {
            Console.WriteLine("{0}: {1}: {2}", name, e.GetType().Name, e.Message);
        }
    }
}
