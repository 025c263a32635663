// Stand-in for the host engine: HL7 composite data types with the components the parts use.
namespace Connexion.Core.HL7
{
    public class DTM : Element { }

    public class CE : Element
    {
        public Element Identifier_01 => Get<Element>(1);
        public Element Text_02 => Get<Element>(2);
    }

    public class HD : Element
    {
        public Element NamespaceID_01 => Get<Element>(1);
    }

    public class CX : Element
    {
        public Element IDNumber_01 => Get<Element>(1);
        public HD AssigningAuthority_04 => Get<HD>(4);
    }

    public class FN : Element
    {
        public Element Surname_01 => Get<Element>(1);
    }

    public class XPN : Element
    {
        public FN FamilyName_01 => Get<FN>(1);
        public Element GivenName_02 => Get<Element>(2);
        public Element SecondAndFurtherGivenNamesOrInitialsThereof_03 => Get<Element>(3);
        public Element Prefix_05 => Get<Element>(5);
        public Element Degree_06 => Get<Element>(6);
    }

    public class XCN : Element
    {
        public Element IDNumber_01 => Get<Element>(1);
        public FN FamilyName_02 => Get<FN>(2);
        public Element GivenName_03 => Get<Element>(3);
        public Element SecondAndFurtherGivenNamesOrInitialsThereof_04 => Get<Element>(4);
        public Element Suffix_05 => Get<Element>(5);
        public Element Prefix_06 => Get<Element>(6);
    }

    /// <summary>
    /// The CNN inside NDL-1: its parts are sub-components.
    /// </summary>
    public class CNN : Element
    {
        public Element IDNumber_01 => Get<Element>(1);
        public Element FamilyName_02 => Get<Element>(2);
        public Element GivenName_03 => Get<Element>(3);
        public Element SecondAndFurtherGivenNamesOrInitialsThereof_04 => Get<Element>(4);
        public Element Suffix_05 => Get<Element>(5);
        public Element Prefix_06 => Get<Element>(6);
    }

    public class NDL : Element
    {
        public CNN Name_01 => Get<CNN>(1);
    }

    public class SAD : Element
    {
        public Element StreetOrMailingAddress_01 => Get<Element>(1);
    }

    public class XAD : Element
    {
        public SAD StreetAddress_01 => Get<SAD>(1);
        public Element OtherDesignation_02 => Get<Element>(2);
        public Element City_03 => Get<Element>(3);
        public Element StateOrProvince_04 => Get<Element>(4);
        public Element ZipOrPostalCode_05 => Get<Element>(5);
        public Element Country_06 => Get<Element>(6);
    }
}
