/*
 * Describes one function the program offers. It holds the name, a description, argument kinds
 * drawn from the static type constants, option strings, Type, Return and a Condition flag.
 * CompareTo orders functions by name. Clone gives a copy whose arrays are separate from the
 * original's.
 */
using System;
using System.Collections.Generic;

class Function: IComparable
{
	public static int Action = 1;
	public static int DateTime = 2;
    public static int Sheet = 3;
    public static int Range = 4;
    public static int Column = 5;
    public static int String = 6;
    public static int Integer = 7;
    public static int Number = 8;
    public static int Bool = 9;
    public static int Identifier = 10;
    public static int Color = 11;
    public static int Cell = 12;
    public static int Value = 13;
    public static int Row = 14;
    public static int List = 15;
    
	
    public string Name;
    public string Description;
    public int[] arguments;
    public string[] options;
    public int Type;
    public int Return;
	
	public bool Condition;
    

    public Function(string name1)
    {
        Name = name1;
    }

    
    /// <summary>
    /// Compares names as strings. Any exception returns -1, so a null argument, an object that is
    /// not a Function, or a null Name all sort as "less".
    /// </summary>
    public int CompareTo(object o)
    {
        try
        {
            Function f = (Function)o;
            return Name.CompareTo(f.Name);
        }
        catch (Exception)
        {
            return -1;
        }
    }
    
    public Function Clone()
    {
        Function f = new Function(Name);
        // A null array stays null in the copy. Otherwise the copy gets its own array, so editing
        // the copy never changes the original.
        if (arguments != null)
        {
            f.arguments = new int[arguments.Length];
            for (int i = 0; i < f.arguments.Length; i++) f.arguments[i] = arguments[i];
        }
        if (options != null)
        {
            f.options = new string[options.Length];
            for (int i = 0; i < f.options.Length; i++) f.options[i] = options[i];
        }
        f.Type = Type;
        f.Return = Return;
        f.Condition = Condition;
        f.Description = Description;

        return f;
    }

    /// <summary>
    /// The text a click on the function's label inserts: its name and empty parentheses.
    /// </summary>
    public string getText()
    {
        return Name + "()";
    }
    
}
