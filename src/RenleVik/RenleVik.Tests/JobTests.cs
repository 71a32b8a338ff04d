/*
 * End-to-end tests of the program's jobs. RunningProgram is shared by every test here through
 * xUnit's class fixture: it serves a Till from checks.xml on port 18711 and builds Form1, which by
 * the test App.config puts the bridge on 18712. Each test speaks the bridge's text protocol
 * through Send and checks the reply, the Till's live Checks, or the form's log list. The Till and
 * the locks persist from test to test, so Dispose sends unlocks after each test. Tests that need a
 * misbehaving till point their own callback at a scripted listener from TillAnswering.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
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
        /// <summary>
        /// The Till binds its port in its constructor, before Form1 exists; 18711 has to equal
        /// TillPort in the test App.config, as StartLogsWhereItListensAndWhichTill asserts.
        /// </summary>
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

        /// <summary>
        /// xUnit disposes this class after every test. Locks live in the shared fixture and would
        /// otherwise carry into the next test, so an unlock with - as the station goes out for each
        /// of terminals 1 to 9.
        /// </summary>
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
                // The writer is never flushed or disposed, so AutoFlush is what sends the request
                // before ReadLine waits.
                new StreamWriter(client.GetStream()) { AutoFlush = true }.Write(request + "\n");
                string answer = reader.ReadLine();
                // The bridge joins a receipt's lines with newlines and puts END last, so lines are
                // read and rejoined until one ends in END.
                while (request.StartsWith("RECEIPT") && !answer.EndsWith("END"))
                    answer += "\n" + reader.ReadLine();
                return answer;
            }
        }

        private XElement Open(string type, string number)
        {
            // Looks in the Till's live XML, which drops a check once nothing is due, so null means
            // it was paid off or was never open.
            return _program.Till.Checks.Elements(type).FirstOrDefault(c => (string)c.Attribute("number") == number);
        }

        private bool Logged(string text)
        {
            return ((ListBox)_program.Form.Controls[0]).Items.Cast<string>().Any(line => line.Contains(text));
        }

        // A callback whose till, on this port, takes one connection for each array of replies: it answers each
        // message after DEVICEINFO with the next reply, as it is written, and hangs up after the last
        private static RemoteSettleTerminalCallback TillAnswering(int port, params string[][] connections)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                foreach (string[] replies in connections)
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        StreamReader reader = new StreamReader(client.GetStream());
                        reader.ReadLine();
                        foreach (string reply in replies)
                        {
                            reader.ReadLine();
                            // The byte count is reply.Length, which matches only for ASCII
                            // replies. No newline is added, so a reply written without one reaches
                            // the callback unterminated.
                            client.GetStream().Write(Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                        }
                    }
                listener.Stop();
            }) { IsBackground = true }.Start();
            // The arguments follow Form1's order: currency, till address, port, TillPassword,
            // header lines, CenterHeader, LogoImage and RemoveXML.
            return new RemoteSettleTerminalCallback("826", "127.0.0.1", port, "renle", new[] { "" }.ToList(), true, "", true);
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

            // The scripted till answers the first message after DEVICEINFO with an unterminated
            // line and hangs up. The list must then come back empty, and the 10-second wait turns
            // a blocked call into a failed assertion.
            RemoteSettleTerminalCallback hangsUp = TillAnswering(18713, new[] { "<RESPONSE>OK" });
            Task<RemoteStationList> list = Task.Run(() => hangsUp.GetRemoteStationList(new RemoteStationListRequest { ClerkID = "1" }));
            Assert.True(list.Wait(TimeSpan.FromSeconds(10)));
            Assert.Empty(list.Result.Stations);
        }

        [Fact]
        public void LockReturnsTheAmountDue()
        {
            // The reply is Confirmation, Amount in minor units, then Currency. T5's items, 17.00 +
            // 5.50 + 9.75 = 32.25, plus 1.20 tax and 2.50 service charge give 35.95, sent as 3595.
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
            // Terminal 1's next LOCK drops its hold on T5, which is why terminal 2 is then
            // accepted.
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

            // Points at the test Till on 18711 with a wrong password. The Till answers Wrong
            // password and closes the connection, and the callback turns that into an empty
            // station list and a Rejected lock.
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
            // RECEIPT names only the terminal, so terminal 3 first locks T5 and then gets that
            // table's receipt.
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
            // OUTCOME gives the status and then the original amount, unpaid amount and gratuity in
            // minor units. Once the posted 12.00 leaves nothing due, the Till removes T7.
            Send("LOCK 4 T7");
            Assert.Equal("OK", Send("OUTCOME 4 Ok 1200 0 100"));
            Assert.Null(Open("TABLE", "7"));
            Assert.True(Logged("send payment for: 1200 + 100 to check TABLE : 7"));

            // Three scripted connections: one for the lock, whose till reports table 8 at 9.00,
            // then one for each outcome. The first outcome gets a Declined result, and the second
            // gets Locked out in place of the password reply.
            RemoteSettleTerminalCallback refuses = TillAnswering(18714,
                new[] { "<RESPONSE>OK</RESPONSE>\n", "<RESPONSE><TABLE><NUMBER>8</NUMBER><TOTAL>9.00</TOTAL></TABLE></RESPONSE>\n" },
                new[] { "<RESPONSE>OK</RESPONSE>\n", "<RESPONSE><RESULT>Declined</RESULT></RESPONSE>\n" },
                new[] { "<RESPONSE>Locked out</RESPONSE>\n" });
            refuses.RemoteStationLock(new RemoteStationLockRequest { TerminalId = "4", StationID = "T8" });
            TransactionFinalize outcome = new TransactionFinalize { TerminalId = "4", Status = TransactionResponse.Ok, OriginalAmount = 900 };
            refuses.RemoteStationOutcome(outcome);
            Assert.True(Logged("Communication error with till: DECLINED"));
            refuses.RemoteStationOutcome(outcome);
            Assert.True(Logged("Communication error with till: Locked out"));
        }

        [Fact]
        public void SplitBillPostsEachPart()
        {
            Send("LOCK 5 C12");
            // Each word after the gratuity is a split part written amount:gratuity:type. Here 1000
            // + 1050 make up the 2050, and the parts are posted and logged with their type.
            Send("OUTCOME 5 Ok 2050 0 0 1000:100:VISA 1050:0:AMEX");
            Assert.Null(Open("CHECK", "12"));
            Assert.True(Logged("send payment for: 1050 + 0 to check CHECK : 12 type: AMEX"));
        }

        [Fact]
        public void DeclinedOutcomePostsNothing()
        {
            Send("LOCK 6 T5");
            Send("OUTCOME 6 Declined 3595 0 0");
            // A Declined outcome posts no payment, so T5 stays open and the Till never sets its
            // paid attribute.
            Assert.Null(Open("TABLE", "5").Attribute("paid"));
        }
    }
}
