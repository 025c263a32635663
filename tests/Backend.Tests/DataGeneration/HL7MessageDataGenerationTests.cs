/*
 * Checks the HL7 message generator: an exam order must parse back to the same text, keep a fixed
 * segment order and take its patient and procedure values from the text tables built into the
 * DataGeneration assembly, which Table reads back for comparison. A result must carry three
 * interpreter fields and five numbered preliminary observations. GetMessages must emit, for each
 * episode, a preliminary result followed by a final one that differs from it only in its status
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Connexion.Core.HL7;
using VelreVan.DataGeneration;
using Xunit;

namespace Backend.Tests.DataGeneration
{
    public class HL7MessageDataGenerationTests
    {
        /// <summary>
        /// Reads the embedded resource "VelreVan.DataGeneration.Data.&lt;name&gt;.txt" from the
        /// generator's assembly. If no such resource exists, the stream is null and the
        /// StreamReader constructor throws ArgumentNullException.
        /// </summary>
        private static string[] Table(string name)
        {
            using (Stream stream = typeof(DataGenerator).Assembly.GetManifestResourceStream("VelreVan.DataGeneration.Data." + name + ".txt"))
            {
                // Splitting on both CR and LF with empty entries removed gives one entry per line
                // for CRLF and LF files alike, and drops blank lines.
                return new StreamReader(stream).ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void GenerateExamGivesAnOrderThatParsesBackAndCarriesThePatient()
        {
            string text = new HL7MessageDataGeneration().GenerateExam().ToString();
            HL7Message message = new HL7Message(text);

            // Equal text after parsing and rendering again shows that nothing the generator writes
            // is lost or reordered by the parser.
            Assert.Equal(text, message.ToString());
            // The first three characters of each segment are its ID. The order is fixed at exactly
            // these seven segments, so an order message carries no OBX.
            Assert.Equal("MSH PID PV1 NK1 IN1 ORC OBR", string.Join(" ", message.Segments.Select(s => s.ToString().Substring(0, 3))));
            Assert.StartsWith("MSH|^~\\&|ADM|SHM|ALL|ALL|", text);
            Assert.Equal("ORM^O01", message.MSH.MessageType_09.ToString());
            PID pid = message.Segments.FirstOrDefault<PID>();
            XPN name = pid.PatientName_05.First;
            Assert.Contains(name.FamilyName_01.Surname_01.Value, Table("FamilyNames"));
            // Any sex value other than "M" is checked against the female table.
            Assert.Contains(name.GivenName_02.Value, Table(pid.AdministrativeSex_08.Value == "M" ? "MaleGivenNames" : "FemaleGivenNames"));
            // The whole rendered address field must equal one table line, so the table lines are
            // kept in encoded form, with their separators.
            Assert.Contains(pid.PatientAddress_11.ToString(), Table("Addresses"));
            // For example, 123-45-6789 passes, while 123456789 fails.
            Assert.Matches(@"^\d{3}-\d{2}-\d{4}$", pid.SSNNumber_Patient_19.Value);
            // ParseExact throws FormatException unless the birth date is exactly eight digits in
            // year, month, day order, and that exception fails the test without an Assert.
            DateTime.ParseExact(pid.DateTimeOfBirth_07.Value, "yyyyMMdd", null);
            // The insured person's name must be the patient's name, compared as the whole rendered
            // field.
            Assert.Equal(pid.PatientName_05.ToString(), message.Segments.FirstOrDefault<IN1>().NameOfInsured_16.ToString());
            Assert.Equal(name.FamilyName_01.Surname_01.Value, message.Segments.FirstOrDefault<NK1>().Name_02.First.FamilyName_01.Surname_01.Value);
            Assert.Contains(message.Segments.FirstOrDefault<OBR>().UniversalServiceIdentifier_04.ToString(), Table("ProcedureCodes"));
        }

        [Fact]
        public void GenerateResultAddsInterpretersAndFivePreliminaryObservations()
        {
            HL7Message message = new HL7MessageDataGeneration().GenerateResult();
            OBR obr = message.Segments.FirstOrDefault<OBR>();
            List<OBX> observations = message.Segments.OfType<OBX>().ToList();

            Assert.Equal("ORU^R01", message.MSH.MessageType_09.ToString());
            // Each of the three fields must render as an SSN-shaped id followed by four word parts
            // joined with the & subcomponent separator, of which the last two are MD and DR.
            foreach (Element ndl in new Element[] { obr.PrincipalResultInterpreter_32, obr.AssistantResultInterpreter_33, obr.Transcriptionist_35 })
            {
                Assert.Matches(@"^\d{3}-\d{2}-\d{4}&\w+&\w+&\w+&MD&DR$", ndl.ToString());
            }
            // Exactly five OBX segments, numbered 1 to 5 in their order in the message.
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, observations.Select(o => o.SetID_OBX_01.Value));
            Assert.All(observations, o => Assert.Equal("P", o.ObservationResultStatus_11.Value));
            // The second observation (index 1) is built from the order's scheduled time and the
            // text part of its procedure identifier.
            Assert.Equal("Exam " + obr.ScheduledDateTime_36.Value + ": " + obr.UniversalServiceIdentifier_04.Text_02.Value, observations[1].ObservationValue_05.Value);
        }

        [Fact]
        public void GetMessagesYieldsThePreliminaryThenTheFinalStateOfEachEpisode()
        {
            // Two episodes give four messages: the preliminary result at even indexes and its
            // final state just after it.
            List<string> texts = new HL7MessageDataGeneration().GetMessages(2).Select(m => m.ToString()).ToList();

            Assert.Equal(4, texts.Count);
            for (int episode = 0; episode < 2; episode++)
            {
                HL7Message preliminary = new HL7Message(texts[2 * episode]);
                Assert.Equal("ORU^R01", preliminary.MSH.MessageType_09.ToString());
                // The control ID ends with a dot and the zero-based episode number in five digits,
                // so episode 1 ends in ".00001".
                Assert.EndsWith("." + episode.ToString("D5"), preliminary.MSH.MessageControlID_10.Value);
                Assert.Equal("P", preliminary.Segments.FirstOrDefault<OBR>().ResultStatus_25.Value);
                Assert.Equal(5, preliminary.Segments.OfType<OBX>().Count(o => o.ObservationResultStatus_11.Value == "P"));

                // The final state differs only in its status values.
                preliminary.Segments.FirstOrDefault<OBR>().ResultStatus_25.Value = "F";
                foreach (OBX obx in preliminary.Segments.OfType<OBX>())
                {
                    obx.ObservationResultStatus_11.Value = "F";
                }
                // Comparing the whole rendered text shows that the statuses are the only
                // difference.
                Assert.Equal(preliminary.ToString(), texts[2 * episode + 1]);
            }
        }
    }
}
