/// <summary>
/// Addresses one cell by sheet, column and row indices.
/// </summary>
class Location
{
    public int Sheet;
    public int Column;
    public int Row;

    public Location(int sheet1, int col1, int row1)
    {
        Sheet = sheet1;
        Column = col1;
        Row = row1;
    }
}
