/*
 * Produces synthetic HL7 traffic for a performance run. For each episode it generates a random
 * patient, next of kin and providers, builds one message, and reposts it six times on a message
 * channel: registration, demographic update, new and completed order, then preliminary and final
 * results. Shared fields hold the current episode's people, order number and event time, so
 * SetEpisodeData must run first in each episode. Segments are added or edited in place, so AddExam
 * must precede AddResult and UpdateExam, and AddResult must precede UpdateResult. Start runs the
 * loop in the background until the episode limit or Stop.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Connexion.Core;
using Connexion.Core.HL7;
using Connexion.Share;
using VelreVan.DataGeneration;
using MongoDB.Bson;

namespace MongoPerfTest
{
    public class Generator
    {
        /// <summary>
        /// Source of random people, providers, procedure codes and values; the constructor loads it
        /// before any episode is built.
        /// </summary>
        private readonly DataGenerator _data = new DataGenerator();
        /// <summary>
        /// Upper bound on episodes in QueueMessages; each episode posts six messages, so a full run
        /// posts six million.
        /// </summary>
        private const int _numberOfEpisodesToGenerate = 1000000;
        /// <summary>
        /// Serves as the lower bound of the random point-of-care number in AddPv1, so changing it
        /// moves that range.
        /// </summary>
        private const int _numberOfEpisodesPerSecond = 100;
        /// <summary>
        /// Created anew by each Start call; Stop cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Event time of the message being built; reset from _counter per episode and advanced
        /// between messages in QueueMessages.
        /// </summary>
        private DateTime _eventDateTime;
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
        /// Episode index; drives event time, patient identifier, control IDs and order numbers.
        /// </summary>
        private int _counter = 0;
        private DateTime _firstDateTime = new DateTime(2011, 6, 1);
        /// <summary>
        /// Patient identifier without its dot, written into the OBR by AddExam and AddResult.
        /// </summary>
        private string _fillerOrderNum;

        private string[] _pv1_2 = new string[] {"E", "I", "O", "R", "U"};
        private string[] _pv1_4 = new string[] {"A", "C", "E", "L", "N", "R", "U"};
        private string[] _pv1_18 = new string[] {"IN", "ER", "CLI", "REF", "INO", "SDC", "RCR"};
        private string[] _in1_2 = new string[]
        {
            "MDCR", "SPAY", "UNIT HLTH", "BLUE", "HLTPLUS", "VETS", "BLSH OPPO", "PREM LIFE", "TRICARE", "PRUDENT",
            "FARMERS", "MILITARY"
        };

        /// <summary>
        /// Device on a freshly named channel through which every message is posted.
        /// </summary>
        private MessageChannelDevice m_MessageChannel;

        public Generator()
        {
            _eventDateTime = _firstDateTime;


            // A new GUID in "N" form (32 hex digits, no hyphens) names the channel, so each
            // Generator gets its own.
            var channel = new MessageChannel(Guid.NewGuid().ToString("N"));
            m_MessageChannel = channel.AddDevice(this);
            _data.Load();
        }

        private void SetEpisodeData()
        {
            // Episodes start 30 seconds apart by index: counter 2 gives 60 seconds after
            // _firstDateTime. Recomputing here discards the minute offsets added during the
            // previous episode.
            _eventDateTime = _firstDateTime.AddSeconds(_counter * 30);

            // The patient is always male; the next of kin has any sex but takes the patient's
            // family name, and AddNk1 derives the relationship from that sex.
            _patient = _data.GeneratePerson(Sex.Male);
            _nextOfKin = _data.GeneratePerson();
            _nextOfKin.FamilyName = _patient.FamilyName;
            _attendingPhysician = _data.GetRandomProvider();
            _referringPhysician = _data.GetRandomProvider();
            _orderingProvider = _data.GetRandomProvider();
            _assistantResultInterpreter = _data.GetRandomProvider();
            _principalResultInterpreter = _data.GetRandomProvider();
            _technician = _data.GetRandomProvider();
            _transcriptionist = _data.GetRandomProvider();


            DateTime now = DateTime.Now;
            // Years since 2010, the current wall-clock month to second, a dot and the episode
            // index, so it depends on when the run happens, not on _eventDateTime; counter 7 ends
            // it with ".7".
            _patient.Identifier = string.Format("{0}{1}.{2}", now.Year - 2010, now.ToString("MMddHHmmss"), _counter);
            _fillerOrderNum = _patient.Identifier.Replace(".", "");
        }

        private void UpdateMsh(HL7Message message, string messageType)
        {
            MSH msh = message.MSH;
            msh.MessageType_09.Set(messageType);
            // "ff" appends hundredths of a second after a dot.
            msh.DateTimeOfMessage_07.Value = _eventDateTime.ToString("yyyyMMddHHmmss.ff");
            // Counter is zero-padded to five digits: 42 becomes 00042, while 100000 and above
            // print in full. Messages of one episode share the counter, so only their timestamps
            // set their IDs apart.
            msh.MessageControlID_10.Value = string.Format("IHS-{0}.{1:D5}", _eventDateTime.ToString("yyyyMMddHHmmss"),
                _counter);
        }
        private void AddPid(HL7Message message)
        {
            PID pid = new PID();
            message.Segments.Append(pid);

            // SetId
            pid.SetID_PID_01.Value = "1";
            pid.PatientIdentifierList_03.First.IDNumber_01.Value = _patient.Identifier;
            pid.DateTimeOfBirth_07.Value = _patient.BirthDate;
            pid.AdministrativeSex_08.Value = _patient.Sex;
            pid.SSNNumber_Patient_19.Value = _patient.SSN;
            // The account number reuses the SSN.
            pid.PatientAccountNumber_18.Set(_patient.SSN);

            SetXpnFromPerson(pid.PatientName_05.First, _patient);
            SetXadFromAddress(pid.PatientAddress_11.First, _patient.Address);
        }
        private void AddPv1(HL7Message message)
        {
            PV1 pv1 = new PV1();
            message.Segments.Append(pv1);

            pv1.SetID_PV1_01.Value = "1";
            pv1.PatientClass_02.Value = _data.GetRandomValue(_pv1_2);
            pv1.AdmissionType_04.Value = _data.GetRandomValue(_pv1_4);
            // Caret-separated location: point of care from a range starting at
            // _numberOfEpisodesPerSecond, then room and bed.
            pv1.AssignedPatientLocation_03.Set(
                $"P{_data.GetRandomInt(_numberOfEpisodesPerSecond, 200)}^R{_data.GetRandomInt(1, 20)}^B{_data.GetRandomInt(1, 10)}");
            SetXcnFromPerson(pv1.AttendingDoctor_07.First, _attendingPhysician);
            SetXcnFromPerson(pv1.ReferringDoctor_08.First, _referringPhysician);
            pv1.AdmitSource_14.Value = _data.GetRandomInt(1, 9).ToString();
            pv1.PatientType_18.Value = _data.GetRandomValue(_pv1_18);
            pv1.AdmitDateTime_44.Value = _eventDateTime.ToString("yyyyMMddHHmmss");
        }
        private void AddNk1(HL7Message message)
        {
            NK1 nk1 = new NK1();
            message.Segments.Append(nk1);

            nk1.SetID_NK1_01.Value = "1";
            SetXpnFromPerson(nk1.Name_02.First, _nextOfKin);
            // Sex "M" maps to FA; any other value, null included, maps to MO.
            nk1.Relationship_03.Identifier_01.Value = _nextOfKin.Sex == "M" ? "FA" : "MO";
        }
        private void AddIn1(HL7Message message)
        {
            IN1 in1 = new IN1();
            message.Segments.Append(in1);

            in1.SetID_IN1_01.Value = "1";
            in1.InsurancePlanID_02.Set(_data.GetRandomValue(_in1_2));
            SetXpnFromPerson(in1.NameOfInsured_16.First, _patient);
            in1.InsuredSRelationshipToPatient_17.Set("SELF");
        }
        private void AddResult(HL7Message message)
        {
            // Reads the OBR added by AddExam; First throws InvalidOperationException if AddExam
            // has not run on this message.
            OBR obr = message.Segments.OfType<OBR>().First();
            obr.FillerOrderNumber_03.Set(_fillerOrderNum);
            // Field 32 is a single NDL while 33 and 35 repeat, so only their first repetition is
            // filled.
            SetNdlFromPerson(obr.PrincipalResultInterpreter_32, _principalResultInterpreter);
            SetNdlFromPerson(obr.AssistantResultInterpreter_33.First, _assistantResultInterpreter);
            SetNdlFromPerson(obr.Transcriptionist_35.First, _transcriptionist);

            // The exam line reads the scheduled time and procedure text that AddExam stored in the
            // OBR.
            string[] values = new string[]
            {
                $"Results for patient: {_patient.GivenName} {_patient.FamilyName}",
                $"Exam {obr.ScheduledDateTime_36.Value}: {obr.UniversalServiceIdentifier_04.Text_02.Value}",
                $"Referring Physician: Dr. {_referringPhysician.GivenName}, {_referringPhysician.FamilyName}",
                $"Attending Physician: Dr. {_attendingPhysician.GivenName}, {_attendingPhysician.FamilyName}",
                $"Principal Result Interpreter: Dr. {_principalResultInterpreter.GivenName}, {_principalResultInterpreter.FamilyName}"
            };

            // One text OBX per line, set IDs 1 to 5, status P until UpdateResult overwrites it.
            for (int i = 0; i < values.Length; i++)
            {
                OBX observation = new OBX();
                message.Segments.Append(observation);

                observation.SetID_OBX_01.Value = (i + 1).ToString();
                observation.ValueType_02.Value = "TX";
                observation.ObservationValue_05.Set(values[i]);
                observation.ObservationResultStatus_11.Value = "P";
            }
        }

        private void SetNdlFromPerson(NDL ndl, Person provider)
        {
            // Provider SSN serves as the ID number; the DR prefix and MD suffix are fixed for
            // every provider.
            ndl.Name_01.IDNumber_01.Value = provider.SSN;
            ndl.Name_01.FamilyName_02.Value = provider.FamilyName;
            ndl.Name_01.GivenName_03.Value = provider.GivenName;
            ndl.Name_01.SecondAndFurtherGivenNamesOrInitialsThereof_04.Value = provider.MiddleName;
            ndl.Name_01.Prefix_06.Value = "DR";
            ndl.Name_01.Suffix_05.Value = "MD";
        }

        private void AddExam(HL7Message message)
        {
            ORC orc = new ORC();
            message.Segments.Append(orc);
            orc.OrderControl_01.Value = "NW";
            // Event time as "yMMddhhmmss" (year without century or leading zero, 12-hour clock),
            // then a dot and the episode index.
            orc.PlacerOrderNumber_02.Set(_eventDateTime.ToString("yMMddhhmmss") + "." + _counter.ToString());
            orc.OrderStatus_05.Value = "SC";
            orc.DateTimeOfTransaction_09.Value = _eventDateTime.ToString("yyyyMMddHHmmss");
            SetXcnFromPerson(orc.EnteredBy_10.First, _technician);
            SetXcnFromPerson(orc.OrderingProvider_12.First, _orderingProvider);

            OBR obr = new OBR();
            message.Segments.Append(obr);

            // OBR copies the placer number and ordering provider as string forms of the ORC
            // fields, and is scheduled at the ORC transaction time.
            obr.PlacerOrderNumber_02.Set(orc.PlacerOrderNumber_02.ToString());
            obr.FillerOrderNumber_03.Set(_fillerOrderNum);
            ProcedureCode code = _data.GetRandomProcedureCode();
            obr.UniversalServiceIdentifier_04.Identifier_01.Value = code.Code;
            obr.UniversalServiceIdentifier_04.Text_02.Value = code.Description;
            obr.OrderingProvider_16.Set(orc.OrderingProvider_12.ToString());
            obr.ResultStatus_25.Value = "S";
            obr.OrderCallbackPhoneNumber_17.Set(_orderingProvider.WorkNumber);
            obr.ScheduledDateTime_36.Value = orc.DateTimeOfTransaction_09.Value;
        }

        /// <summary>
        /// Edits the first ORC and OBR in place; orc2 goes to the order control field and orc5 to
        /// the order status.
        /// </summary>
        private void UpdateExam(HL7Message message, string orc2, string orc5, string obr25)
        {
            ORC orc = message.Segments.OfType<ORC>().First();
            orc.OrderControl_01.Value = orc2;
            orc.OrderStatus_05.Value = orc5;
            OBR obr = message.Segments.OfType<OBR>().First();
            obr.ResultStatus_25.Value = obr25;
        }
        private void UpdateResult(HL7Message message, string obr25)
        {
            OBR obr = message.Segments.OfType<OBR>().First();
            obr.ResultStatus_25.Value = obr25;

            // Every OBX takes the OBR's status, so the final report changes all five lines at
            // once.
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
            // Prefix is set only for the exact upper-case "PHD"; other degrees leave it untouched.
            if (person.Degree == "PHD") xpn.Prefix_05.Value = "Dr.";
        }
        private void SetXcnFromPerson(XCN xcn, Person provider)
        {
            xcn.IDNumber_01.Value = provider.SSN;
            xcn.FamilyName_02.Surname_01.Value = provider.FamilyName;
            xcn.GivenName_03.Value = provider.GivenName;
            xcn.SecondAndFurtherGivenNamesOrInitialsThereof_04.Value = provider.MiddleName;
            xcn.Prefix_06.Value = "DR";
            xcn.Suffix_05.Value = "MD";
        }

        public void Start()
        {
            // Each call starts another background loop with its own token.
            _cancellationTokenSource = new CancellationTokenSource();

            QueueMessages(_cancellationTokenSource.Token);
        }
        public void Stop()
        {
            // The null-conditional call makes Stop before Start a no-op.
            _cancellationTokenSource?.Cancel();
        }

        private void QueueMessages(CancellationToken ct)
        {
            // The async lambda binds to Task's Action overload, so the task counts as finished at
            // the first await while the loop continues on its own; Start returns at once.
            Task task = new Task(async () =>
            {
                // Waits five seconds before the first message.
                await Task.Delay(5000);

                _counter = 0;
                while (_counter < _numberOfEpisodesToGenerate)
                {
                    // Checked once per episode, so after Stop the current episode's six messages
                    // are still posted.
                    if (ct.IsCancellationRequested) break;

                    SetEpisodeData();

                    // ADT^A04 -- Registration
                    HL7Message adt1 = new HL7Message("MSH|^~\\&|ADM|SHM|ALL|ALL|||||P|2.1");
                    UpdateMsh(adt1, "ADT^A04");
                    AddPid(adt1);
                    AddPv1(adt1);
                    AddNk1(adt1);
                    AddIn1(adt1);

                    IMessageContext adtContext1 = m_MessageChannel.CreateMessageContext(adt1);
                    await m_MessageChannel.PostOnChannelAsync(adtContext1);

                    // ADT^A08 -- Patient Demographic Update
                    PID pid = adt1.Segments.OfType<PID>().First();
                    // Only the PID field moves forward a year; BirthDate must be in yyyyMMdd form
                    // or ParseExact throws FormatException.
                    pid.DateTimeOfBirth_07.Value = DateTime.ParseExact(_patient.BirthDate, "yyyyMMdd", null).AddYears(1).ToString("yyyyMMdd");
                    _eventDateTime = _eventDateTime.AddMinutes(5);
                    UpdateMsh(adt1, "ADT^A08");

                    IMessageContext adtContext2 = m_MessageChannel.CreateMessageContext(adt1);
                    await m_MessageChannel.PostOnChannelAsync(adtContext2);

                    // Offsets accumulate: the update comes at +5 minutes, the new order at +65,
                    // the completed order at +185, and both results at +365 after the episode
                    // start.
                    _eventDateTime = _eventDateTime.AddMinutes(60);
                    // ORM^O01 -- Exam Request (New)
                    UpdateMsh(adt1, "ORM^O01");
                    // ORC and OBR are appended after the ADT segments, so the order message still
                    // carries PID, PV1, NK1 and IN1.
                    AddExam(adt1);

                    IMessageContext adtContext3 = m_MessageChannel.CreateMessageContext(adt1);
                    await m_MessageChannel.PostOnChannelAsync(adtContext3);

                    _eventDateTime = _eventDateTime.AddMinutes(120);
                    // ORM^O01 -- Exam Request (Completed)
                    UpdateMsh(adt1, "ORM^O01");
                    UpdateExam(adt1, "RE", "CM", "P");

                    IMessageContext adtContext4 = m_MessageChannel.CreateMessageContext(adt1);
                    await m_MessageChannel.PostOnChannelAsync(adtContext4);

                    _eventDateTime = _eventDateTime.AddMinutes(180);
                    // ORU^R01 -- Results (Preliminary)
                    UpdateMsh(adt1, "ORU^R01");
                    AddResult(adt1);

                    IMessageContext adtContext5 = m_MessageChannel.CreateMessageContext(adt1);
                    await m_MessageChannel.PostOnChannelAsync(adtContext5);

                    // ORU^R01 -- Results (Final)
                    UpdateMsh(adt1, "ORU^R01");
                    UpdateResult(adt1, "F");

                    IMessageContext adtContext6 = m_MessageChannel.CreateMessageContext(adt1);
                    await m_MessageChannel.PostOnChannelAsync(adtContext6);

                    // The next SetEpisodeData derives the event time from this index, not from the
                    // advanced time.
                    _counter++;
                }
            });
            task.Start();
        }
    }
}
