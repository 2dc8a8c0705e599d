/*
 * Holds a workbook's document properties. Every property starts empty except Author, which takes
 * the current user name from Environment.UserName.
 */
using System;

class FileSettings
{
    public string Title;
    public string Subject;
    public string Author;
    public string Company;
    public string Category;
    public string Keywords;
    public string Comments;
    
    public FileSettings()
    {
        
        Title = "";
        Subject = "";
        Author = Environment.UserName;
        Company = "";
        Category = "";
        Keywords = "";
        Comments = "";
        
    }

}
