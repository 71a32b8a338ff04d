using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using PS.Terminal.Link.Bridge.RemoteSettleTerminalService;
using TillServer;
using Xunit;

namespace RenleVik.Tests
{
    // The till stand-in on the test App.config's TillPort, and Form1 created once from that App.config
    public class RunningProgram : IDisposable
    {
        public readonly Till Till = new Till(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "checks.xml"), "renle", 18711);
        public readonly Form1 Form;

        public RunningProgram()
        {
            new Thread(Till.Serve) { IsBackground = true }.Start();
            Form = new Form1();
        }

        public void Dispose()
        {
            Form.Dispose();
        }
    }

    // Each job as the terminal asks for it on the bridge's port
    public class JobTests : IClassFixture<RunningProgram>, IDisposable
    {
        private readonly RunningProgram _program;

        public JobTests(RunningProgram program)
        {
            _program = program;
        }

        public void Dispose()
        {
            for (int terminal = 1; terminal <= 9; terminal++)
                Send("UNLOCK " + terminal + " -");
        }

        private static string Send(string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 18712))
            {
                StreamReader reader = new StreamReader(client.GetStream());
                new StreamWriter(client.GetStream()) { AutoFlush = true }.Write(request + "\n");
                string answer = reader.ReadLine();
                while (request.StartsWith("RECEIPT") && !answer.EndsWith("END"))
                    answer += "\n" + reader.ReadLine();
                return answer;
            }
        }

        private XElement Open(string type, string number)
        {
            return _program.Till.Checks.Elements(type).FirstOrDefault(c => (string)c.Attribute("number") == number);
        }

        private bool Logged(string text)
        {
            return ((ListBox)_program.Form.Controls[0]).Items.Cast<string>().Any(line => line.Contains(text));
        }

        [Fact]
        public void StartLogsWhereItListensAndWhichTill()
        {
            Assert.Contains("port 18712, till at 127.0.0.1:18711", ((ListBox)_program.Form.Controls[0]).Items[0].ToString());
        }

        [Fact]
        public void ListNamesTheOpenChecksAndTables()
        {
            string[] stations = Send("LIST 1").Split(' ');
            Assert.Contains("T5", stations);
            Assert.Contains("T9", stations);
        }

        [Fact]
        public void LockReturnsTheAmountDue()
        {
            Assert.Equal("Accepted 3595 826", Send("LOCK 1 T5"));
        }

        [Fact]
        public void AnotherTerminalGetsTheStationOnlyAfterUnlock()
        {
            Send("LOCK 1 t5");
            Assert.Equal("Rejected 0 826", Send("LOCK 2 T5"));
            Assert.Equal("OK", Send("UNLOCK 1 T5"));
            Assert.Equal("Accepted 3595 826", Send("LOCK 2 T5"));
        }

        [Fact]
        public void SecondLockBySameTerminalReplacesItsFirst()
        {
            Send("LOCK 1 T5");
            Send("LOCK 1 T9");
            Assert.Equal("Accepted 3595 826", Send("LOCK 2 T5"));
        }

        [Fact]
        public void LockRefused()
        {
            Assert.Equal("Rejected 0 826", Send("LOCK 1 T")); // no number
            Assert.Equal("Rejected 0 826", Send("LOCK 1 T9")); // busy
            Assert.Equal("Rejected 0 826", Send("LOCK 1 T77")); // not open
            Assert.True(Logged("Communication error with till: Check not open"));

            RemoteSettleTerminalCallback wrongPassword = new RemoteSettleTerminalCallback(
                "826", "127.0.0.1", 18711, "wrong", new[] { "" }.ToList(), true, "", true);
            Assert.Empty(wrongPassword.GetRemoteStationList(new RemoteStationListRequest { ClerkID = "1" }).Stations);
            Assert.Equal(Confirmation.Rejected,
                wrongPassword.RemoteStationLock(new RemoteStationLockRequest { TerminalId = "1", StationID = "T5" }).Confirmation);
            Assert.True(Logged("Communication error with till: Wrong password"));
        }

        [Fact]
        public void CustomerReceipt()
        {
            Send("LOCK 3 T5");
            string[] lines = Send("RECEIPT 3").Split('\n');
            Assert.Equal(new[]
            {
                "        RenleVik",
                "   12 Harbour Street",
                "",
                "------------------------",
                "       TABLE : 5",
                "      Window table",
                "------------------------",
                "2     Fish   Chips 17.00",
                "1 Sticky toffee pu  5.50",
                "1.5      House red  9.75",
                "------------------------",
                "Tax               £1.20",
                "Service Charge    £2.50",
                "Total            £35.95",
                "END"
            }, lines.Where((line, i) => i != 3)); // line 3 is the date and time
        }

        [Fact]
        public void OutcomePaysTheCheck()
        {
            Send("LOCK 4 T7");
            Assert.Equal("OK", Send("OUTCOME 4 Ok 1200 0 100"));
            Assert.Null(Open("TABLE", "7"));
            Assert.True(Logged("send payment for: 1200 + 100 to check TABLE : 7"));
        }

        [Fact]
        public void SplitBillPostsEachPart()
        {
            Send("LOCK 5 C12");
            Send("OUTCOME 5 Ok 2050 0 0 1000:100:VISA 1050:0:AMEX");
            Assert.Null(Open("CHECK", "12"));
            Assert.True(Logged("send payment for: 1050 + 0 to check CHECK : 12 type: AMEX"));
        }

        [Fact]
        public void DeclinedOutcomePostsNothing()
        {
            Send("LOCK 6 T5");
            Send("OUTCOME 6 Declined 3595 0 0");
            Assert.Null(Open("TABLE", "5").Attribute("paid"));
        }
    }
}
