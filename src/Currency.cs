/*
 * Holds one currency's symbol, name and price; time is static, so every instance shares it.
 */
using System;

class Currency
{
    public static DateTime time;
    public string symbol;
    public string name;
    public double price;

    public Currency(string sym)
    {
        symbol = sym;
        price = 0;
        name = "";
    }
}
