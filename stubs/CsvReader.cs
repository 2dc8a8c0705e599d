// Stand-in for LumenWorks.Framework.IO.Csv.CsvReader (LumenWorks CSV reader, not served by NuGet):
// only the members that loadCSV calls, handing the parsing on to the served package Sylvan.Data.Csv.
using System;
using System.IO;
using Sylvan.Data.Csv;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IDisposable
    {
        private readonly CsvDataReader reader;

        public CsvReader(TextReader input, bool hasHeaders)
        {
            reader = CsvDataReader.Create(input, new CsvDataReaderOptions { HasHeaders = hasHeaders, Delimiter = ',' });
        }

        /// <summary>Number of fields of the first record, known before it is read.</summary>
        public int FieldCount { get { return reader.FieldCount; } }

        public bool ReadNextRecord() { return reader.Read(); }

        public string this[int field] { get { return field < reader.RowFieldCount ? reader.GetString(field) : ""; } }

        public void Dispose() { reader.Dispose(); }
    }
}
