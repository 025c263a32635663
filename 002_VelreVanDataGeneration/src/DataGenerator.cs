/*
 * Picks random test people, numbers and procedure codes. Load fills five tables from text
 * resources embedded in the assembly, and the generators then draw rows or values from them with
 * one shared Random. Both GeneratePerson and GetRandomProcedureCode read several columns from a
 * single row, so the fields of an address, or a code and its description, stay together.
 */
using System;
using System.IO;

namespace VelreVan.DataGeneration
{
    /// <summary>
    /// Random people, values and procedure codes. Names, addresses and procedure codes come from
    /// the tables that Load() reads; until then they are empty strings.
    /// </summary>
    public class DataGenerator
    {
        private readonly Random _random = new Random();
        private ValueDictionary _maleNames = ValueDictionary.Default;
        private ValueDictionary _femaleNames = ValueDictionary.Default;
        private ValueDictionary _familyNames = ValueDictionary.Default;
        private ValueDictionary _addresses = ValueDictionary.Default;
        private ValueDictionary _procedureCodes = ValueDictionary.Default;

        /// <summary>
        /// Reads the tables embedded in this assembly (Data/*.txt); calling it again reads the same
        /// tables again.
        /// </summary>
        public void Load()
        {
            _maleNames = ReadTable("MaleGivenNames");
            _femaleNames = ReadTable("FemaleGivenNames");
            _familyNames = ReadTable("FamilyNames");
            _addresses = ReadTable("Addresses");
            _procedureCodes = ReadTable("ProcedureCodes");
        }

        private static ValueDictionary ReadTable(string name)
        {
            using (Stream stream = typeof(DataGenerator).Assembly.GetManifestResourceStream("VelreVan.DataGeneration.Data." + name + ".txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                // Splitting on both CR and LF and removing empty entries means CRLF line ends and
                // blank lines add no empty rows. A resource that is missing gives a null stream,
                // and the StreamReader constructor then throws ArgumentNullException.
                return new ValueDictionary(reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        /// <summary>
        /// A new person on each call; Any picks male or female at random.
        /// </summary>
        public Person GeneratePerson(Sex sex = Sex.Any)
        {
            if (sex == Sex.Any)
            {
                // Next(2) returns 0 or 1, so each sex comes up about half the time.
                sex = _random.Next(2) == 0 ? Sex.Male : Sex.Female;
            }
            ValueDictionary names = sex == Sex.Male ? _maleNames : _femaleNames;
            RowData address = _addresses.GetRandomRow();
            // Given and middle names are drawn separately from the same table, so they can be
            // equal. The identifier is always 8 digits, from 10000000 to 99999999. The birth date
            // is 1930-01-01 plus 0 to 29199 days, which ends at 2009-12-11. D3, D2 and D4 pad with
            // zeros, so draws of 7, 5 and 42 give the SSN "007-05-0042".
            return new Person
            {
                Identifier = _random.Next(10000000, 100000000).ToString(),
                FamilyName = _familyNames.GetRandomValue(),
                GivenName = names.GetRandomValue(),
                MiddleName = names.GetRandomValue(),
                BirthDate = new DateTime(1930, 1, 1).AddDays(_random.Next(80 * 365)).ToString("yyyyMMdd"),
                Sex = sex == Sex.Male ? "M" : "F",
                SSN = string.Format("{0:D3}-{1:D2}-{2:D4}", _random.Next(1000), _random.Next(100), _random.Next(10000)),
                Degree = ((Degree)_random.Next(Enum.GetValues(typeof(Degree)).Length)).ToString(),
                WorkNumber = string.Format("({0:D3})-{1:D3}-{2:D4}", _random.Next(1000), _random.Next(1000), _random.Next(10000)),
                Address = new Address
                {
                    MailingAddress = address["MailingAddress"],
                    OtherGeographicDesignation = address["OtherGeographicDesignation"],
                    City = address["City"],
                    StateOrProvince = address["StateOrProvince"],
                    ZipOrPostalCode = address["ZipOrPostalCode"],
                    Country = address["Country"]
                }
            };
        }

        public Person GetRandomProvider()
        {
            return GeneratePerson();
        }

        public string GetRandomValue(string[] values)
        {
            // An empty array makes Next(0) return 0, and values[0] then throws
            // IndexOutOfRangeException.
            return values[_random.Next(values.Length)];
        }

        /// <summary>
        /// Both bounds are included: (1, 9) gives 1 to 9.
        /// </summary>
        public int GetRandomInt(int min, int max)
        {
            // When max is int.MaxValue, max + 1 overflows to int.MinValue, and Next throws
            // ArgumentOutOfRangeException.
            return _random.Next(min, max + 1);
        }

        public ProcedureCode GetRandomProcedureCode()
        {
            RowData row = _procedureCodes.GetRandomRow();
            return new ProcedureCode { Code = row["Code"], Description = row["Description"] };
        }
    }
}
