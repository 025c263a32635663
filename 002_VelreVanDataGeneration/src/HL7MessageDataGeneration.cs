/*
 * Builds synthetic HL7 messages (MSH, PID, PV1, NK1, IN1, ORC, OBR, OBX) from random people,
 * providers and procedure codes supplied by a DataGenerator. Each episode starts with
 * SetEpisodeData, which fixes the event time and draws a patient, a next of kin and seven
 * providers into fields that the Add methods then read. The Add methods append segments to one
 * mutable message, and the Update methods rewrite MSH timestamps, control IDs and order or result
 * statuses in place. The update methods look up ORC and OBR with FirstOrDefault, so AddExam must
 * run before UpdateExam, AddResult or UpdateResult. GetMessages steps one message through
 * registration, order, preliminary result and final result, and yields that same instance twice
 * per episode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ionic.Zip;
using Connexion.Core.HL7;
using Connexion.Core;

namespace VelreVan.DataGeneration
{
    public class HL7MessageDataGeneration
    {
        /// <summary>
        /// Loaded once in the constructor before any generation.
        /// </summary>
        private DataGenerator _data = new DataGenerator();
        /// <summary>
        /// Captured at construction; every episode's event time is an offset from this instant.
        /// </summary>
        private DateTime _firstDateTime = DateTime.Now;
        /// <summary>
        /// Current episode time, stamped into MSH-7, MSH-10, PV1-44, ORC-9 and OBR-36, and advanced
        /// step by step inside GetMessages.
        /// </summary>
        private DateTime _eventDateTime;

        /// <summary>
        /// Per-episode people, replaced on every SetEpisodeData call and read by the Add and Set
        /// methods.
        /// </summary>
        private Person _patient;
        private Person _nextOfKin;
        private Person _attendingPhysician;
        private Person _referringPhysician;
        private Person _orderingProvider;
        private Person _assistantResultInterpreter;
        private Person _principalResultInterpreter;
        private Person _technician;
        private Person _transcriptionist;

        /// <summary>
        /// Pick lists for PV1-2, PV1-4, PV1-18 and IN1-2, drawn from by GetRandomValue.
        /// </summary>
        private readonly string[] _pv1_2 = { "E", "I", "O", "R", "U" };
        private readonly string[] _pv1_4 = { "A", "C", "E", "L", "N", "R", "U" };
        private readonly string[] _pv1_18 = { "IN", "ER", "CLI", "REF", "INO", "SDC", "RCR" };
        private readonly string[] _in1_2 = { "MDCR", "SPAY", "UNIT HLTH", "BLUE", "HLTPLUS", "VETS", "BLSH OPPO", "PREM LIFE", "TRICARE", "PRUDENT", "FARMERS", "MILITARY" };

        /// <summary>
        /// Episode number: it drives the event-time offset, the MSH-10 suffix, the PV1-19 visit
        /// number and the ORC-2 suffix.
        /// </summary>
        private int _counter;

        public HL7MessageDataGeneration()
        {
            _data.Load();
        }

        public HL7Message GenerateExam()
        {
            // Incremented before SetEpisodeData, so the first call uses 1 and starts 30 seconds
            // after _firstDateTime, and the third starts 90 seconds after it.
            _counter++;
            SetEpisodeData();

            // The template supplies the delimiters and fixed MSH fields; UpdateMsh then fills in
            // MSH-7, MSH-9 and MSH-10.
            HL7Message message = new HL7Message("MSH|^~\\&|ADM|SHM|ALL|ALL|||||P|2.1");
            UpdateMsh(message, "ORM^O01");

            AddPid(message);
            AddPv1(message);
            AddNk1(message);
            AddIn1(message);

            AddExam(message);
            // ORC-1 becomes RE, ORC-5 becomes CM and OBR-25 becomes P, replacing the NW/SC/S
            // values set by AddExam.
            UpdateExam(message, "RE", "CM", "P");

            return message;
        }

        public HL7Message GenerateResult()
        {
            // Turns the exam message into a result and appends preliminary OBX text lines, so the
            // result keeps the order's status values.
            HL7Message message = GenerateExam();
            // Changes MSH-9 to ORU^R01 and restamps the message; AddResult restamps it again
            // without touching the type.
            UpdateMsh(message, "ORU^R01");
            AddResult(message);

            return message;
        }

        public IEnumerable<HL7Message> GetMessages(int count)
        {
            // The shared counter doubles as the loop variable, so numbering restarts at 0 on each
            // enumeration, and a count of zero or less yields nothing.
            _counter = 0;
            for (; _counter < count; _counter++)
            {
                // Iteration n starts n×30 seconds after _firstDateTime, so iteration 0 starts
                // exactly at construction time.
                SetEpisodeData();

                HL7Message message = new HL7Message("MSH|^~\\&|ADM|SHM|ALL|ALL|||||P|2.1");
                UpdateMsh(message, "ADT^A04");

                AddPid(message);
                AddPv1(message);
                AddNk1(message);
                AddIn1(message);
                // The A08 step moves the birth date forward one year: 19800215 becomes 19810215.
                // ParseExact throws FormatException unless BirthDate is exactly eight digits in
                // yyyyMMdd form.
                PID pid = message.Segments.FirstOrDefault<PID>();
                DTM dob = pid.DateTimeOfBirth_07;
                DateTime dt = DateTime.ParseExact(_patient.BirthDate, "yyyyMMdd", null).AddYears(1);
                dob.Value = dt.ToString("yyyyMMdd");

                // The offsets add up, so relative to episode start the A08 is at +5 min, the ORM
                // at +65, the status change at +185 and the ORU at +365.
                _eventDateTime = _eventDateTime.AddMinutes(5);
                UpdateMsh(message, "ADT^A08");

                _eventDateTime = _eventDateTime.AddMinutes(60);
                UpdateMsh(message, "ORM^O01");
                // The order segments are appended after the ADT segments already present, so the
                // ORM still carries PID, PV1, NK1 and IN1.
                AddExam(message);

                _eventDateTime = _eventDateTime.AddMinutes(120);
                UpdateExam(message, "RE", "CM", "A");

                _eventDateTime = _eventDateTime.AddMinutes(180);
                UpdateMsh(message, "ORU^R01");
                UpdateExam(message, "RE", "CM", "P");
                AddResult(message);

                // The preliminary result is yielded, then the same object is changed to final once
                // the caller asks for the next item; a caller that keeps both references sees the
                // final state twice unless it copies the message first.
                yield return message;

                // No time step happens here, so the final message keeps the preliminary MSH-7 and
                // control ID; every OBX-11 and OBR-25 becomes F.
                UpdateResult(message, "F");
                UpdateExam(message, "RE", "CM", "F");

                yield return message;
            }
        }

        private void SetEpisodeData()
        {
            _eventDateTime = _firstDateTime.AddSeconds(_counter * 30);
            _patient = _data.GeneratePerson(Sex.Any);
            
            _nextOfKin = _data.GeneratePerson(Sex.Any);
            // The next of kin shares the patient's family name but is otherwise an independent
            // random person.
            _nextOfKin.FamilyName = _patient.FamilyName;

            _attendingPhysician = _data.GetRandomProvider();
            _referringPhysician = _data.GetRandomProvider();
            _orderingProvider = _data.GetRandomProvider();
            _assistantResultInterpreter = _data.GetRandomProvider();
            _principalResultInterpreter = _data.GetRandomProvider();
            _technician = _data.GetRandomProvider();
            _transcriptionist = _data.GetRandomProvider();
        }

        /// <summary>
        /// Restamps MSH-7 and MSH-10 but keeps MSH-9. With _counter 7 the control ID is "IHS-" plus
        /// the 14-digit timestamp plus ".00007"; D5 zero-pads to five digits and longer counters
        /// simply widen.
        /// </summary>
        private void UpdateMsh(HL7Message message)
        {
            MSH msh = message.Segments.FirstOrDefault<MSH>();
                        
            msh.DateTimeOfMessage_07.Value = _eventDateTime.ToString("yyyyMMddHHmmss");
            msh.MessageControlID_10.Value = string.Format("IHS-{0}.{1:D5}", msh.DateTimeOfMessage_07.Value, _counter);
        }

        private void UpdateMsh(HL7Message message, string messageType)
        {
            MSH msh = message.Segments.FirstOrDefault<MSH>();

            msh.MessageType_09.Set(messageType);
            msh.DateTimeOfMessage_07.Value = _eventDateTime.ToString("yyyyMMddHHmmss");
            msh.MessageControlID_10.Value = string.Format("IHS-{0}.{1:D5}", msh.DateTimeOfMessage_07.Value, _counter);
        }

        private void AddPid(HL7Message message)
        {
            PID pid = new PID();
            message.Segments.Append<PID>(pid);

            // PID-3 takes the patient Identifier under authority RIS01, while the SSN fills both
            // PID-19 and PID-18.
            pid.PatientIdentifierList_03.First.AssigningAuthority_04.NamespaceID_01.Value = "RIS01";
            pid.SetID_PID_01.Value = "1";
            pid.PatientIdentifierList_03.First.IDNumber_01.Value = _patient.Identifier;
            pid.DateTimeOfBirth_07.Value = _patient.BirthDate;
            pid.AdministrativeSex_08.Value = _patient.Sex;
            pid.SSNNumber_Patient_19.Value = _patient.SSN;
            pid.PatientAccountNumber_18.Set(_patient.SSN);

            SetXpnFromPerson(pid.PatientName_05.First, _patient);
            SetXadFromAddress(pid.PatientAddress_11.First, _patient.Address);
        }

        private void AddPv1(HL7Message message)
        {
            PV1 pv1 = new PV1();
            message.Segments.Append<PV1>(pv1);

            pv1.SetID_PV1_01.Value = "1";
            pv1.PatientClass_02.Value = _data.GetRandomValue(_pv1_2);
            pv1.AdmissionType_04.Value = _data.GetRandomValue(_pv1_4);
            // The location has three components: the point of care is always "PTest", and the room
            // and bed are random numbers prefixed with R and B.
            pv1.AssignedPatientLocation_03.Set(string.Format("P{0}^R{1}^B{2}", "Test", _data.GetRandomInt(1, 5), _data.GetRandomInt(1, 100)));
            SetXcnFromPerson(pv1.AttendingDoctor_07.First, _attendingPhysician);
            SetXcnFromPerson(pv1.ReferringDoctor_08.First, _referringPhysician);

            // The visit number is the episode counter.
            pv1.VisitNumber_19.Set(_counter.ToString());
            pv1.AdmitSource_14.Value = _data.GetRandomInt(1, 9).ToString();
            pv1.PatientType_18.Value = _data.GetRandomValue(_pv1_18);
            pv1.AdmitDateTime_44.Value = _eventDateTime.ToString("yyyyMMddHHmmss");
        }

        private void AddNk1(HL7Message message)
        {
            NK1 nk1 = new NK1();
            message.Segments.Append<NK1>(nk1);

            nk1.SetID_NK1_01.Value = "1";
            SetXpnFromPerson(nk1.Name_02.First, _nextOfKin);
            // A next of kin whose Sex is "M" is coded FA; any other value, including an unset one,
            // is coded MO.
            nk1.Relationship_03.Identifier_01.Value = _nextOfKin.Sex == "M" ? "FA" : "MO";
        }

        private void AddIn1(HL7Message message)
        {
            IN1 in1 = new IN1();
            message.Segments.Append<IN1>(in1);

            in1.SetID_IN1_01.Value = "1";
            in1.InsurancePlanID_02.Set(_data.GetRandomValue(_in1_2));
            SetXpnFromPerson(in1.NameOfInsured_16.First, _patient);
            in1.InsuredSRelationshipToPatient_17.Set("SELF");
        }

        /// <summary>
        /// Needs the OBR from AddExam. It restamps the MSH, fills OBR-32, OBR-33 and OBR-35, then
        /// appends one preliminary TX OBX per text line.
        /// </summary>
        private void AddResult(HL7Message message)
        {
            UpdateMsh(message);

            OBR obr = message.Segments.FirstOrDefault<OBR>();
            SetNdlFromPerson(obr.PrincipalResultInterpreter_32, _principalResultInterpreter);
            SetNdlFromPerson(obr.AssistantResultInterpreter_33.First, _assistantResultInterpreter);
            SetNdlFromPerson(obr.Transcriptionist_35.First, _transcriptionist);

            // The exam line reuses OBR-36 and OBR-4.2, so it echoes the scheduled time and the
            // procedure description chosen in AddExam.
            string[] s = new string[]
            {
                    string.Format("Results for patient: {0} {1}", _patient.GivenName, _patient.FamilyName),
                    string.Format("Exam {0}: {1}", obr.ScheduledDateTime_36.Value, obr.UniversalServiceIdentifier_04.Text_02.Value),
                    string.Format("Referring Physician: Dr. {0}, {1}", _referringPhysician.GivenName, _referringPhysician.FamilyName),
                    string.Format("Attending Physician: Dr. {0}, {1}", _attendingPhysician.GivenName, _attendingPhysician.FamilyName),
                    string.Format("Principal Result Interpreter: Dr. {0}, {1}", _principalResultInterpreter.GivenName, _principalResultInterpreter.FamilyName),
            };

            for (int i = 0; i < s.Length; i++)
            {
                OBX obx = new OBX();
                message.Segments.Append<OBX>(obx);

                // Set IDs run 1 to 5 in the order of the lines above.
                obx.SetID_OBX_01.Value = (i + 1).ToString();
                obx.ValueType_02.Value = "TX";
                obx.ObservationValue_05.Set(s[i]);
                obx.ObservationResultStatus_11.Value = "P";
            }
        }

        /// <summary>
        /// The provider's SSN doubles as the NDL ID number; the DR prefix and MD suffix are fixed
        /// whatever the provider's degree.
        /// </summary>
        private void SetNdlFromPerson(NDL ndl, Person provider)
        {
            ndl.Name_01.IDNumber_01.Value = provider.SSN;
            ndl.Name_01.FamilyName_02.Value = provider.FamilyName;
            ndl.Name_01.GivenName_03.Value = provider.GivenName;
            ndl.Name_01.SecondAndFurtherGivenNamesOrInitialsThereof_04.Value = provider.MiddleName;
            ndl.Name_01.Prefix_06.Value = "DR";
            ndl.Name_01.Suffix_05.Value = "MD";
        }

        private void AddExam(HL7Message message)
        {
            // Restamps the MSH before the order segments are built.
            UpdateMsh(message);

            ORC orc = new ORC();
            message.Segments.Append<ORC>(orc);

            orc.OrderControl_01.Value      = "NW";
            // The single "y" writes the year with no century and no leading zero, and "hh" is a
            // 12-hour clock. The counter suffix is appended after a dot, for example ".3" for
            // episode 3.
            orc.PlacerOrderNumber_02.Set(_eventDateTime.ToString("yMMddhhmmss") + "." + _counter.ToString());
            // The filler order number is a copy of the placer order number; OBR-2 and OBR-3 below
            // copy both again.
            orc.FillerOrderNumber_03.Set(orc.PlacerOrderNumber_02);
            orc.OrderStatus_05.Value       = "SC";
            orc.DateTimeOfTransaction_09.Value = _eventDateTime.ToString("yyyyMMddHHmmss");
            SetXcnFromPerson(orc.EnteredBy_10.First, _technician);
            SetXcnFromPerson(orc.OrderingProvider_12.First, _orderingProvider);

            OBR obr = new OBR();
            message.Segments.Append<OBR>(obr);

            obr.PlacerOrderNumber_02.Set(orc.PlacerOrderNumber_02);
            obr.FillerOrderNumber_03.Set(orc.FillerOrderNumber_03);
            ProcedureCode code = _data.GetRandomProcedureCode();
            obr.UniversalServiceIdentifier_04.Identifier_01.Value = code.Code;
            obr.UniversalServiceIdentifier_04.Text_02.Value = code.Description;
            obr.OrderingProvider_16.Set(orc.OrderingProvider_12);
            // A new order starts with OBR-25 S and ORC-5 SC, and its scheduled time equals the ORC
            // transaction time.
            obr.ResultStatus_25.Value = "S";
            obr.OrderCallbackPhoneNumber_17.Set(_orderingProvider.WorkNumber);
            obr.ScheduledDateTime_36.Value = orc.DateTimeOfTransaction_09.Value;
        }

        /// <summary>
        /// The first argument goes to ORC-1 (order control), the second to ORC-5 and the third to
        /// OBR-25; MSH-9 is left as it is.
        /// </summary>
        private void UpdateExam(HL7Message message, string orc2, string orc5, string obr25)
        {
            UpdateMsh(message);
         
            ORC orc = message.Segments.FirstOrDefault<ORC>();
            orc.OrderControl_01.Value = orc2;
            orc.OrderStatus_05.Value = orc5;

            OBR obr = message.Segments.FirstOrDefault<OBR>();
            obr.ResultStatus_25.Value = obr25;
        }

        /// <summary>
        /// Applies one status to OBR-25 and to every OBX-11 already in the message.
        /// </summary>
        private void UpdateResult(HL7Message message, string obr25)
        {
            UpdateMsh(message);

            OBR obr = message.Segments.FirstOrDefault<OBR>();
            obr.ResultStatus_25.Value = obr25;
            foreach (OBX obx in message.Segments.OfType<OBX>())
            {
                obx.ObservationResultStatus_11.Value = obr25;
            }
        }

        private void SetXadFromAddress(XAD xad, Address address)
        {
            xad.StreetAddress_01.StreetOrMailingAddress_01.Value = address.MailingAddress;
            xad.City_03.Value = address.City;
            xad.StateOrProvince_04.Value = address.StateOrProvince;
            xad.Country_06.Value = address.Country;
            xad.OtherDesignation_02.Value = address.OtherGeographicDesignation;
            xad.ZipOrPostalCode_05.Value = address.ZipOrPostalCode;
        }

        private void SetXpnFromPerson(XPN xpn, Person person)
        {
            xpn.FamilyName_01.Surname_01.Value = person.FamilyName;
            xpn.GivenName_02.Value = person.GivenName;
            xpn.SecondAndFurtherGivenNamesOrInitialsThereof_03.Value = person.MiddleName;
            xpn.Degree_06.Value = person.Degree;
            // The "Dr." prefix is set only for a degree of exactly "PHD"; for any other degree the
            // prefix is left untouched.
            if (person.Degree == "PHD") xpn.Prefix_05.Value = "Dr.";
        }

        private void SetXcnFromPerson(XCN xcn, Person provider)
        {
            // As in SetNdlFromPerson, the SSN serves as the ID, with a fixed DR/MD prefix and
            // suffix.
            xcn.IDNumber_01.Value = provider.SSN;
            xcn.FamilyName_02.Surname_01.Value = provider.FamilyName;
            xcn.GivenName_03.Value = provider.GivenName;
            xcn.SecondAndFurtherGivenNamesOrInitialsThereof_04.Value = provider.MiddleName;
            xcn.Prefix_06.Value = "DR";
            xcn.Suffix_05.Value = "MD";
        }
    }
}
