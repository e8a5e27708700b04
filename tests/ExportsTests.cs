/*
 * Pins down what the exported calculator, array and string functions return, how they change the
 * arrays passed to them, and that the assembly-embedding hook leaves names it has no resource for
 * to the runtime.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using GalleMex;
using Xunit;

public class ExportsTests
{
    [Fact]
    public void CalculatorAddsAndAnswers()
    {
        Assert.Equal(5, NORLANIA.AddInteger(2, 3));
        Assert.Equal(4.0, NORLANIA.AddDouble(1.5, 2.5));
        Assert.Equal((1.5 + 2.25).ToString(), NORLANIA.AddDoubleString(1.5, 2.25));
        Assert.Equal("SEND to MT4", NORLANIA.returnString("anything"));
    }

    [Fact]
    public void DoubleArraysAverageTheFirstFiveItems()
    {
        // Only the first five items count: 1 to 5 average 3 and the 100 is ignored, 2 and 4
        // average 3, and an empty array gives 0.
        Assert.Equal(3.0, NORLANIA.PassDoubleArray(new double[] { 1, 2, 3, 4, 5, 100 }, 6));
        Assert.Equal(3.0, NORLANIA.PassDoubleArray(new double[] { 2, 4 }, 2));
        Assert.Equal(0.0, NORLANIA.PassDoubleArray(new double[0], 0));

        var data = new double[] { 1, 2, 3, 4, 5, 100 };
        Assert.Equal(3.0, NORLANIA.PassDoubleArrayByref(data, data.Length));
        // The byref form also subtracts that average from each counted item, so 1 to 5 become -2
        // to 2 and the sixth keeps 100.
        Assert.Equal(new double[] { -2, -1, 0, 1, 2, 100 }, data);
        var shortData = new double[] { 2, 4 };
        Assert.Equal(3.0, NORLANIA.PassDoubleArrayByref(shortData, shortData.Length));
        Assert.Equal(new double[] { -1, 1 }, shortData);
    }

    [Fact]
    public void StringArrayComesBackAsBstrs()
    {
        var strings = new[] { "first", "second", "third" };
        // The array is three times the string count, and the spare slots must come back still
        // zero.
        var slots = new IntPtr[strings.Length * 3];
        for (int i = 0; i < strings.Length; i++)
            slots[i] = Marshal.StringToHGlobalAnsi(strings[i]);

        NORLANIA.PassStringArrayByref(slots, slots.Length);

        Assert.Equal("String returned byref from C# DLL!!!", Marshal.PtrToStringBSTR(slots[0]));
        Assert.Equal("second_modified by C#", Marshal.PtrToStringBSTR(slots[1]));
        Assert.Equal("third_modified by C#", Marshal.PtrToStringBSTR(slots[2]));
        Assert.All(slots.Skip(strings.Length), slot => Assert.Equal(IntPtr.Zero, slot));
    }

    [Fact]
    public void EmbedDllLeavesAnAssemblyWithoutResourceToTheRuntime()
    {
        NORLANIA.EmbedDll();
        Assert.Throws<System.IO.FileNotFoundException>(() => System.Reflection.Assembly.Load("GalleMex.NotEmbedded"));
    }
}
