// Stand-in for the PS Terminal Link remote-settle bridge and the card terminal behind it (a device, not rebuilt):
// it serves a terminal on 127.0.0.1 as plain text lines, one request a line, each answered by calling the callback.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PS.Terminal.Link.Bridge.RemoteSettleTerminalService;

namespace PS.Terminal.Link.Bridge
{
    public abstract class PS_Terminal_Link_RemoteSettle_Callback
    {
        public abstract RemoteStationList GetRemoteStationList(RemoteStationListRequest request);
        public abstract RemoteStationBillResponse RemoteStationLock(RemoteStationLockRequest request);
        public abstract void RemoteStationUnLock(RemoteStationLockRequest request);
        public abstract Receipt GetReceipt(ReceiptRequest request);
        public abstract void RemoteStationOutcome(TransactionFinalize outcome);
    }

    public class RemoteSettleBridge
    {
        private readonly PS_Terminal_Link_RemoteSettle_Callback _callback;
        private readonly TcpListener _listener;

        public RemoteSettleBridge(PS_Terminal_Link_RemoteSettle_Callback callback, int port)
        {
            _callback = callback;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (StreamReader reader = new StreamReader(client.GetStream()))
            using (StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    try
                    {
                        writer.WriteLine(Answer(words));
                    }
                    catch (IndexOutOfRangeException)
                    {
                        writer.WriteLine("ERROR too few words: " + line);
                    }
                    catch (Exception ex)
                    {
                        writer.WriteLine("ERROR " + ex.Message);
                    }
                }
            }
        }

        private string Answer(string[] words)
        {
            switch (words.Length == 0 ? "" : words[0].ToUpperInvariant())
            {
                case "LIST":
                    return String.Join(" ", _callback.GetRemoteStationList(new RemoteStationListRequest { ClerkID = words[1] }).Stations);
                case "LOCK":
                    RemoteStationBillResponse bill = _callback.RemoteStationLock(new RemoteStationLockRequest { TerminalId = words[1], StationID = words[2] });
                    return bill.Confirmation + " " + bill.Amount + " " + bill.Currency;
                case "UNLOCK":
                    _callback.RemoteStationUnLock(new RemoteStationLockRequest { TerminalId = words[1], StationID = words[2] });
                    return "OK";
                case "RECEIPT":
                    Receipt receipt = _callback.GetReceipt(new ReceiptRequest { TerminalId = words[1] });
                    return String.Join("\n", receipt.Lines.Select(Print).Concat(new[] { "END" }));
                case "OUTCOME":
                    _callback.RemoteStationOutcome(new TransactionFinalize
                    {
                        TerminalId = words[1],
                        Status = (TransactionResponse)Enum.Parse(typeof(TransactionResponse), words[2], true),
                        OriginalAmount = int.Parse(words[3]),
                        UnpaidAmount = int.Parse(words[4]),
                        GratuityAmount = int.Parse(words[5]),
                        IsSplitBill = words.Length > 6,
                        SplitBillTransactions = words.Skip(6).Select(Split).ToArray()
                    });
                    return "OK";
                default:
                    return "ERROR unknown command: " + String.Join(" ", words);
            }
        }

        // <amount>:<gratuity>:<type>
        private static SplitBillTransaction Split(string word)
        {
            string[] parts = word.Split(':');
            return new SplitBillTransaction { Amount = int.Parse(parts[0]), GratuityAmount = int.Parse(parts[1]), PaymentType = parts[2] };
        }

        private static string Print(LineItem item)
        {
            if (item.ContentType == ContentType.Image)
                return "[image " + item.Text + "]";
            if (item.ContentType == ContentType.Graphic)
                return item.GraphicType == GraphicType.RuleLine ? new string('-', 24) : "";
            return item.Text;
        }
    }
}
