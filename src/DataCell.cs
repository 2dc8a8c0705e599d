/*
 * Records a cell's column X, row Y and text. Equals compares all three, and ToString writes them
 * as "X,Y:data", for example "2,5:abc".
 */
using System;

class DataCell
{
    public int X;
    public int Y;
    public string data;

    public DataCell(int x1, int y1, string data1)
    {
        X = x1;
        Y = y1;
        data = data1;
    }

    public DataCell()
    {
        data = "";
    }

    public bool Equals(DataCell cell2)
    {
        // Throws if cell2 or cell2.data is null. The text comparison is case-sensitive.
        if (cell2.X == X && cell2.Y == Y && cell2.data.Equals(data)) return true;
        return false; 
    }

   public string ToString()
    {
        return X + "," + Y + ":" + data;

    }
}
