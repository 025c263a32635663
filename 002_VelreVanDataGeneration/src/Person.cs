namespace VelreVan.DataGeneration
{
    public class Person
    {
        public string Identifier { get; set; }
        public string FamilyName { get; set; }
        public string GivenName { get; set; }
        public string MiddleName { get; set; }
        /// <summary>
        /// yyyyMMdd, e.g. 19721110.
        /// </summary>
        public string BirthDate { get; set; }
        /// <summary>
        /// "M" or "F".
        /// </summary>
        public string Sex { get; set; }
        /// <summary>
        /// ddd-dd-dddd.
        /// </summary>
        public string SSN { get; set; }
        /// <summary>
        /// The name of a Degree value, e.g. "PHD".
        /// </summary>
        public string Degree { get; set; }
        /// <summary>
        /// (ddd)-ddd-dddd.
        /// </summary>
        public string WorkNumber { get; set; }
        public Address Address { get; set; }
    }

    public class Address
    {
        public string MailingAddress { get; set; }
        public string OtherGeographicDesignation { get; set; }
        public string City { get; set; }
        public string StateOrProvince { get; set; }
        public string ZipOrPostalCode { get; set; }
        public string Country { get; set; }
    }

    public class ProcedureCode
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
