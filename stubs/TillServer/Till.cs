// Stand-in for the till: it answers RenleVik's XML protocol (code page 858, one message a line, one connection
// at a time) on 127.0.0.1 from the open checks and tables in a data file, and takes the payments posted to it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace TillServer
{
    public class Till
    {
        private static readonly Encoding tillEncoding = Encoding.GetEncoding(858);
        private static readonly CultureInfo invariant = CultureInfo.InvariantCulture;

        public readonly XElement Checks;
        private readonly string _password;
        private readonly TcpListener _listener;

        public Till(string checksFile, string password, int port)
        {
            Checks = XElement.Load(checksFile);
            _password = password;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
        }

        // TillServer.exe [port] [password] [checks file]
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8711;
            string password = args.Length > 1 ? args[1] : "renle"; // the TillPassword of RenleVik's App.config
            string file = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "checks.xml");
            Console.WriteLine("Till stand-in on 127.0.0.1:{0}, checks from {1}", port, file);
            new Till(file, password, port).Serve();
        }

        public void Serve()
        {
            while (true)
            {
                using (TcpClient client = _listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, tillEncoding);
                    bool authorised = false;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Console.WriteLine("> " + line);
                        XElement message = XElement.Parse(line);
                        string answer;
                        if (message.Name == "DEVICEINFO")
                            continue;
                        if (message.Name == "SETPASSWORD")
                        {
                            authorised = message.Value == _password;
                            answer = authorised ? "<RESPONSE>OK</RESPONSE>" : Failed("EPASSWORD", "Wrong password");
                        }
                        else
                            answer = authorised ? Answer(message) : Failed("EPASSWORD", "No password given");
                        byte[] bytes = tillEncoding.GetBytes(answer + "\n");
                        stream.Write(bytes, 0, bytes.Length);
                        if (!authorised)
                            break;
                    }
                }
            }
        }

        private string Answer(XElement message)
        {
            XElement wanted = message.Elements().FirstOrDefault();
            XElement check = wanted == null ? null : Checks.Elements(wanted.Name)
                                                          .FirstOrDefault(c => (string)c.Attribute("number") == wanted.Value);
            switch (message.Name.LocalName)
            {
                case "GETCHECKLIST":
                    return new XElement("RESPONSE",
                        (wanted == null ? Checks.Elements() : Checks.Elements().Where(c => c == check))
                        .Select(c => new XElement(c.Name,
                            new XElement("NUMBER", (string)c.Attribute("number")),
                            new XElement("TOTAL", Money(Due(c))),
                            (bool?)c.Attribute("busy") == true ? new XElement("BUSY") : null)))
                        .ToString(SaveOptions.DisableFormatting);
                case "OPENCHECK":
                    if (check == null)
                        return Failed("EDOESNOTEXIST", "Check not open");
                    return new XElement(check.Name,
                        new XElement("HEADER", check.Element("HEADER").Elements(), new XElement("TOTAL", Money(ItemTotal(check)))),
                        check.Element("CONTENT"))
                        .ToString(SaveOptions.DisableFormatting);
                case "PAYMENT":
                    if (check == null)
                        return Failed("EDOESNOTEXIST", "Check not open");
                    decimal amount = decimal.Parse(message.Element("AMOUNT").Value, invariant);
                    decimal gratuity = decimal.Parse(message.Element("GRATUITY").Value, invariant);
                    check.SetAttributeValue("paid", Money(AmountOf(check, "paid") + amount));
                    check.SetAttributeValue("gratuity", Money(AmountOf(check, "gratuity") + gratuity));
                    Console.WriteLine("Payment {0} + gratuity {1} ({2}) taken for {3} {4}, {5} due",
                        Money(amount), Money(gratuity), message.Element("TYPE").Value, check.Name, wanted.Value, Money(Due(check)));
                    if (Due(check) <= 0)
                        check.Remove();
                    return "<RESPONSE><RESULT>OK</RESULT></RESPONSE>";
                default:
                    return Failed("ECMD", "Unknown command " + message.Name);
            }
        }

        private static decimal ItemTotal(XElement check)
        {
            return check.Element("CONTENT").Elements("ITEM").Sum(i => decimal.Parse(i.Attribute("value").Value, invariant));
        }

        // what is due: item values + add-on tax + service charge - payments taken
        private static decimal Due(XElement check)
        {
            XElement header = check.Element("HEADER");
            return ItemTotal(check) + AmountOf(header, "ADDONTAX") + AmountOf(header, "SERVICECHARGE") - AmountOf(check, "paid");
        }

        // the amount in an element or attribute of that name, 0 where there is none
        private static decimal AmountOf(XElement parent, string name)
        {
            string value = (string)parent.Element(name) ?? (string)parent.Attribute(name);
            return value == null ? 0 : decimal.Parse(value, invariant);
        }

        private static string Money(decimal value)
        {
            return value.ToString("0.00", invariant);
        }

        private static string Failed(string error, string text)
        {
            return new XElement("FAILEDERROR", new XAttribute("error", error), text).ToString(SaveOptions.DisableFormatting);
        }
    }
}
