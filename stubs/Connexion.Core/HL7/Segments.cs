// Stand-in for the host engine: HL7 segments with the fields the parts use.
namespace Connexion.Core.HL7
{
    /// <summary>
    /// Position 0 holds the segment name, so field n is at position n.
    /// </summary>
    public class Segment : Element
    {
        public Segment(string name)
        {
            m_Node = new Node(0);
            m_Node.Child(0).SetValue(name);
        }
    }

    /// <summary>
    /// MSH-1 is the field separator itself, so MSH-n sits at position n - 1.
    /// </summary>
    public class MSH : Segment
    {
        public MSH() : base("MSH") { }
        public DTM DateTimeOfMessage_07 => Get<DTM>(6);
        public Element MessageType_09 => Get<Element>(8);
        public Element MessageControlID_10 => Get<Element>(9);

        public override string ToString()
        {
            return base.ToString().Insert(4, "^~\\&");
        }
    }

    public class PID : Segment
    {
        public PID() : base("PID") { }
        public Element SetID_PID_01 => Get<Element>(1);
        public Repeating<CX> PatientIdentifierList_03 => Get<Repeating<CX>>(3);
        public Repeating<XPN> PatientName_05 => Get<Repeating<XPN>>(5);
        public DTM DateTimeOfBirth_07 => Get<DTM>(7);
        public Element AdministrativeSex_08 => Get<Element>(8);
        public Repeating<XAD> PatientAddress_11 => Get<Repeating<XAD>>(11);
        public CX PatientAccountNumber_18 => Get<CX>(18);
        public Element SSNNumber_Patient_19 => Get<Element>(19);
    }

    public class PV1 : Segment
    {
        public PV1() : base("PV1") { }
        public Element SetID_PV1_01 => Get<Element>(1);
        public Element PatientClass_02 => Get<Element>(2);
        public Element AssignedPatientLocation_03 => Get<Element>(3);
        public Element AdmissionType_04 => Get<Element>(4);
        public Repeating<XCN> AttendingDoctor_07 => Get<Repeating<XCN>>(7);
        public Repeating<XCN> ReferringDoctor_08 => Get<Repeating<XCN>>(8);
        public Element AdmitSource_14 => Get<Element>(14);
        public Element PatientType_18 => Get<Element>(18);
        public CX VisitNumber_19 => Get<CX>(19);
        public DTM AdmitDateTime_44 => Get<DTM>(44);
    }

    public class NK1 : Segment
    {
        public NK1() : base("NK1") { }
        public Element SetID_NK1_01 => Get<Element>(1);
        public Repeating<XPN> Name_02 => Get<Repeating<XPN>>(2);
        public CE Relationship_03 => Get<CE>(3);
    }

    public class IN1 : Segment
    {
        public IN1() : base("IN1") { }
        public Element SetID_IN1_01 => Get<Element>(1);
        public CE InsurancePlanID_02 => Get<CE>(2);
        public Repeating<XPN> NameOfInsured_16 => Get<Repeating<XPN>>(16);
        public CE InsuredSRelationshipToPatient_17 => Get<CE>(17);
    }

    public class ORC : Segment
    {
        public ORC() : base("ORC") { }
        public Element OrderControl_01 => Get<Element>(1);
        public Element PlacerOrderNumber_02 => Get<Element>(2);
        public Element FillerOrderNumber_03 => Get<Element>(3);
        public Element OrderStatus_05 => Get<Element>(5);
        public DTM DateTimeOfTransaction_09 => Get<DTM>(9);
        public Repeating<XCN> EnteredBy_10 => Get<Repeating<XCN>>(10);
        public Repeating<XCN> OrderingProvider_12 => Get<Repeating<XCN>>(12);
    }

    public class OBR : Segment
    {
        public OBR() : base("OBR") { }
        public Element PlacerOrderNumber_02 => Get<Element>(2);
        public Element FillerOrderNumber_03 => Get<Element>(3);
        public CE UniversalServiceIdentifier_04 => Get<CE>(4);
        public Repeating<XCN> OrderingProvider_16 => Get<Repeating<XCN>>(16);
        public Element OrderCallbackPhoneNumber_17 => Get<Element>(17);
        public Element ResultStatus_25 => Get<Element>(25);
        public NDL PrincipalResultInterpreter_32 => Get<NDL>(32);
        public Repeating<NDL> AssistantResultInterpreter_33 => Get<Repeating<NDL>>(33);
        public Repeating<NDL> Transcriptionist_35 => Get<Repeating<NDL>>(35);
        public DTM ScheduledDateTime_36 => Get<DTM>(36);
    }

    public class OBX : Segment
    {
        public OBX() : base("OBX") { }
        public Element SetID_OBX_01 => Get<Element>(1);
        public Element ValueType_02 => Get<Element>(2);
        public Element ObservationValue_05 => Get<Element>(5);
        public Element ObservationResultStatus_11 => Get<Element>(11);
    }
}
