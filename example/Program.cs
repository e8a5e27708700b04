// Stands in for the MT4 terminal: each line of standard input is one call of a public static method of
// GalleMex.NORLANIA, its name and then its arguments, separated by spaces. It prints what the call returns
// and any array argument as it is afterwards, and keeps reading until its input ends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using GalleMex;

static class Program
{
    static readonly HashSet<IntPtr> ansi = new HashSet<IntPtr>();

    static void Main()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            try
            {
                var method = typeof(NORLANIA).GetMethod(words[0], BindingFlags.Public | BindingFlags.Static);
                if (method == null) throw new MissingMethodException("NORLANIA", words[0]);
                var parameters = method.GetParameters();
                if (parameters.Length != words.Length - 1)
                    throw new ArgumentException(words[0] + " takes " + parameters.Length + " arguments");
                var args = parameters.Select((p, i) => Argument(words[i + 1], p.ParameterType)).ToArray();
                var result = method.Invoke(null, args);
                Console.WriteLine(method.ReturnType == typeof(void) ? "(done)" : result);
                foreach (var arg in args)
                {
                    if (arg is double[] numbers) Console.WriteLine(string.Join(",", numbers));
                    if (arg is IntPtr[] slots)
                        Console.WriteLine(string.Join(",", slots.Where(slot => slot != IntPtr.Zero).Select(slot =>
                            ansi.Contains(slot) ? Marshal.PtrToStringAnsi(slot) : Marshal.PtrToStringBSTR(slot))));
                }
            }
            catch (TargetInvocationException ex) { Console.WriteLine(ex.InnerException.Message); }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
        }
    }

    static object Argument(string word, Type type)
    {
        if (type == typeof(double[]))
            return word.Split(',').Select(double.Parse).ToArray();
        if (type == typeof(IntPtr[]))
        {
            var strings = word.Split(',');
            var slots = new IntPtr[strings.Length * 3];
            for (int i = 0; i < strings.Length; i++) ansi.Add(slots[i] = Marshal.StringToHGlobalAnsi(strings[i]));
            return slots;
        }
        return Convert.ChangeType(word, type);
    }
}
