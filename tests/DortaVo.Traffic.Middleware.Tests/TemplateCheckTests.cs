/*
 * Checks that ProtocolType's template checks write the expected report lines and error total to a
 * fixed report file. Check clears that file, runs the given calls and returns whatever lines they
 * wrote. A bad name or default adds one tab-separated error line, and a good name leaves the file
 * unwritten.
 */
using System.IO;
using System.Linq;
using DortaVo.Traffic.Middleware.Protocols;
using MultiValue;
using Xunit;

namespace DortaVo.Traffic.Middleware.Tests
{
    public class TemplateCheckTests
    {
        /// <summary>
        /// The report path that Check clears before the calls run and reads back after them.
        /// </summary>
        private const string Report = "C:/templateCheck.txt";

        /// <summary>
        /// Returns the report lines written by the calls in check, or an empty array when they
        /// wrote none.
        /// </summary>
        private static string[] Check(System.Action check)
        {
            Directory.CreateDirectory("C:");
            // Removes the previous run's report so only lines from this call are read; File.Delete
            // does not throw when the file is absent.
            File.Delete(Report);
            check();
            // A missing file means the checks reported nothing, which GoodNamesWriteNothing relies
            // on.
            return File.Exists(Report) ? File.ReadAllLines(Report) : new string[0];
        }

        [Fact]
        public void BadNamesAndDefaultsAreReportedAndCounted()
        {
            string[] lines = Check(() =>
            {
                ProtocolType.LogTemplateFile("demo.xml");
                // With a file name as third argument, this call names the file under which the
                // later errors are listed.
                ProtocolType.CheckName("Demo", "demo", "demo.xml");
                ProtocolType.CheckName("Field", "Upper");
                ProtocolType.CheckName("Field", "1st");
                ProtocolType.CheckName("Field", "a-b");
                ProtocolType.CheckName("Field", "");
                ProtocolType.CheckDefVal("Field", "1.2", MVValueFormat.eNumeric);
                ProtocolType.CheckDefVal("Field", "10.0.0.1", MVValueFormat.eIpV4InDot4);
                ProtocolType.CheckDefVal("Field", "10.0.1", MVValueFormat.eIpV4InDot4);
                ProtocolType.CheckDefVal("Field", "0::0", MVValueFormat.eIpV6);
                ProtocolType.CheckDefVal("Field", "00:00:00:00:00:00", MVValueFormat.eMac);
                ProtocolType.CheckDefVal("Field", "00.00.00", MVValueFormat.eFcID);
                ProtocolType.CheckName("Next", "next", "next.xml");
                ProtocolType.LogTotalErrorCount();
            });

            // The template file logged first is expected on the second report line.
            Assert.Equal("demo.xml", lines[1]);
            // Error lines begin with the file name and a tab; the fourth tab-separated column
            // holds the message, so the messages come out in call order.
            string[] errors = lines.Where(l => l.StartsWith("demo.xml\t")).Select(l => l.Split('\t')[3]).ToArray();
            Assert.Equal(new[]
            {
                "Name can't be starting with upper case",
                "Name has to start with letter",
                "Only letters and digits are allowed in name",
                "tclName passed is empty",
                "Incorrect format",
                "Incorrect format",
                "Unexpected format"
            }, errors);
            // The total counts all seven errors, so the check naming next.xml and the valid
            // defaults add none.
            Assert.Contains("Total Errors: 7", lines);
        }

        [Fact]
        public void GoodNamesWriteNothing()
        {
            Assert.Empty(Check(() => ProtocolType.CheckName("Good", "goodName2")));
        }
    }
}
