/*
 * Builds error codes as a marker character followed by a number, for example the marker plus 7 for
 * OutOfRange, so a code travels as an ordinary string value. CheckError spots a code by its first
 * character. Description and Message read the number after that character and look up entry number
 * minus one in descriptions or messages. The code numbers and the two arrays must stay in the same
 * order for these lookups to match.
 */
using System;

class Error
{
    /// <summary>
    /// Static field initializers run in textual order, so this field must stay above the codes. If
    /// it moved below them, each code would be built from null and become just its number.
    /// </summary>
    private static string ERR = "È";

    public static string EqualSign = ERR + 1;
    public static string SheetClosingBrace = ERR + 2;
    public static string RangeClosingBrace = ERR + 3;
    public static string Range = ERR + 4;
    public static string SquareBraceParamNumber = ERR + 5;
    public static string Integer = ERR + 6;
    public static string OutOfRange = ERR + 7;
    public static string ClosingBrace = ERR + 8;
    public static string Function = ERR + 9;
    public static string Null = ERR + 10;
    public static string Dollar = ERR + 11;
    public static string Number = ERR + 12;
    public static string DivideByZero = ERR + 13;
    public static string String = ERR + 14;
    public static string ArgNum = ERR + 15;
    public static string Color = ERR + 16;
    public static string Font = ERR + 17;
    public static string FontStyle = ERR + 18;
    public static string Alignment = ERR + 19;
    public static string Identifier = ERR + 20;
    public static string Column = ERR + 21;
    public static string MatrixSize = ERR + 22;
    public static string DateTime = ERR + 23;
    public static string SquareClosingBrace = ERR + 24;
    public static string SingleSheet = ERR + 25;
    public static string UniqueSheet = ERR + 26;
    public static string SheetName = ERR + 27;
    public static string Sheet = ERR + 28;
    public static string CurrNull = ERR + 29;
    public static string CurrSymb = ERR + 30;
    public static string Matrix = ERR + 31;

    /// <summary>
    /// Short labels used by Message for codes 1 to 30, in code order. Code 31 has no entry here, so
    /// Message returns plain "ERROR" for it.
    /// </summary>
    private static string[] messages = { "=", "}", ")", "Range", "[]", "Int", "Bounds", ")", "f()", "Null",
        "$", "Num", "/0", "String", "Arguments", "Color", "Font", "FontStyle", "Align", "Identifier", "Column",
        "Matrix", "DateTime", "]", "1 Sheet", "Dup Sheet", "SheetName", "Sheet", "CurrNull", "CurrSymb" };

    /// <summary>
    /// One full sentence for each code from 1 to 31, in code order. An index here is always the
    /// code number minus one.
    /// </summary>
    private static string[] descriptions = { "Missing equals sign '='!", "Missing closing curly brace '}' in sheet identifier!", 
                                                 "Missing closing brace ')' in range definition!",
                                                 "Illegal range expression, range exceeds worksheet dimensions!",
                                                 "Square brace cell identifier requires 2 parameters!",
                                                 "Expression can not be evaluated as an integer!",
                                                 "Value exceeds specified bounds!",
                                                 "Missing closing brace ')' in function or expression!",
                                                 "Function does not exist!",
                                                 "A value is null!",
                                                 "Incorrect usage of dollar sign '$'!",
                                                 "Expression can not be evaluated as a number!",
                                                 "Division by 0 has occured!",
                                                 "Illegal character string!",
                                                 "Illegal number of arguments to a function!",
                                                 "Expression can not be evaluated as a valid color!",
                                                 "Expression can not be evaluated as a valid font!",
                                                 "Expression can not be evaluated as a valid font style!",
                                                 "Expression can not be evaluated as a valid alignment!",
                                                 "The identifier is not one of legal identifiers!",
                                                 "Expression can not be evaluated as a valid column!",
                                                 "Missmatch in matrix dimensions!",
                                                 "Expression can not be evaluated as a valid DateTime!",
                                                 "Missing closing square brace ']' in cell identifier!",
                                                 "Can not remove a worksheet from a workbook with only one sheet!",
                                                 "Worksheet names must be unique!",
                                                 "Worksheet name must be at least one character long and must contain only letters or numbers!",
                                                 "Expression can not be evaluated as a valid worksheet!",
                                                 "Currency data could not be loaded! Check your internet connection.",
                                                 "Expression can not be evaluated as a valid currency symbol!",
                                                 "Matrix operation produces an error!"};
    
    public static string Description(string code)
    {
        int num = -1;
        // The number after the first character selects the entry. For example, code 13 gives
        // descriptions[12], "Division by 0 has occured!". A suffix that is not a number gives
        // "ERROR". An empty code throws in Substring.
        if (Int32.TryParse(code.Substring(1, code.Length-1), out num)) return descriptions[num-1];
        return "ERROR"; 

    }

    public static bool CheckError(string str)
    {
        // An empty string is never an error. Any other string counts as one exactly when its first
        // character is the marker, whatever follows it.
        if (str.Length == 0) return false;
        if (str[0] == ERR[0]) return true;
        return false;


    }

    public static string Message(string code)
    {
        int num = -1;
        // The range check keeps the lookup inside the array. A number outside 1 to
        // messages.Length, or a suffix that is not a number, gives plain "ERROR". For example,
        // code 13 gives "ERROR /0".
        if (Int32.TryParse(code.Substring(1, code.Length - 1), out num) && num >= 1 && num <= messages.Length) return "ERROR "+messages[num - 1];
        return "ERROR"; 
    }
    
    
}
