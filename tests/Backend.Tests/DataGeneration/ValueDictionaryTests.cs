/*
 * Checks that ValueDictionary takes its column names from the first line and gives empty text for
 * missing columns, out-of-range indexes and tables with no data rows.
 */
using VelreVan.DataGeneration;
using Xunit;

namespace Backend.Tests.DataGeneration
{
    public class ValueDictionaryTests
    {
        [Fact]
        public void RowsAreReadByColumnNameWithoutCaseAndMissesGiveEmptyText()
        {
            // The first line is the ^-separated header, which leaves one data row, so every random
            // pick is that row and GetRandomValue() gives its first column.
            ValueDictionary table = new ValueDictionary(new[] { "Code^Description^CODE", "XR001^CHEST 2 VIEWS^X1" });
            RowData row = table.GetRandomRow();

            Assert.Equal(1, table.Count);
            Assert.Equal("XR001", table.GetRandomValue());
            Assert.Equal("CHEST 2 VIEWS", row["description"]);
            // A repeated column name keeps the later column.
            Assert.Equal("X1", row["code"]);
            Assert.Equal("", row["nope"]);
            Assert.Equal("", row[3]);
            Assert.Equal("", row[-1]);
            Assert.Equal("XR001^CHEST 2 VIEWS^X1", row.ToString());
        }

        [Fact]
        public void ATableWithoutRowsGivesEmptyText()
        {
            // Both an empty list and a list holding only a header have zero data rows.
            foreach (ValueDictionary table in new[] { new ValueDictionary(new string[0]), new ValueDictionary(new[] { "Code" }) })
            {
                Assert.Equal(0, table.Count);
                Assert.Equal("", table.GetRandomValue());
                Assert.Equal("", table.GetRandomRow()["Code"]);
                Assert.Equal("", table.GetRandomValue(0));
            }
        }
    }
}
