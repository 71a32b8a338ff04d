/*
 * Bridges a payment terminal's remote-settle callbacks to a till reached over TCP, using
 * newline-terminated XML messages. A terminal first lists open checks and tables, then locks one
 * to get its total, then fetches a printable receipt, and finally reports the payment outcome.
 * Per-terminal state is kept in LockedTables, which maps a terminal ID to the station it locked.
 * GetReceipt and RemoteStationOutcome read that map, so they depend on an earlier successful
 * RemoteStationLock. Every till exchange opens a fresh connection, sends the device info and
 * password handshake, then sends one request and parses the reply.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using PS.Terminal.Link.Bridge;
using PS.Terminal.Link.Bridge.RemoteSettleTerminalService;
using System.Xml.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net.Sockets;

namespace RenleVik
{
    /// <summary>
    /// Callback object that the terminal bridge invokes; one instance holds the till connection
    /// settings and the lock table shared by all terminals it serves.
    /// </summary>
    public class RemoteSettleTerminalCallback : PS_Terminal_Link_RemoteSettle_Callback
    {
        /// <summary>
        /// Defaults to the generic currency sign; the constructor replaces it only for the two
        /// currency codes it recognises.
        /// </summary>
        private string _currencySymbol = "¤";
        /// <summary>
        /// Receipt column width in characters; all centering, padding and line-splitting arithmetic
        /// below is based on this 24.
        /// </summary>
        private const int nLineLength = 24;
        /// <summary>
        /// Passed through unchanged as the Currency of each lock response; the constructor also
        /// parses it as an integer.
        /// </summary>
        private string _currency;
        private List<string> _receiptHeader;
        private bool _centerHeader;
        /// <summary>
        /// When not empty, it is sent as the first receipt line with the Image content type.
        /// </summary>
        private string _logoImage;
        /// <summary>
        /// When true, the characters &amp; ' " &lt; &gt; in item names are replaced with spaces
        /// before they go on the receipt.
        /// </summary>
        private bool _bRemoveXML;

        /// <summary>
        /// Till endpoint and password; every helper that talks to the till opens a new connection
        /// with these values.
        /// </summary>
        private int _port;
        private String _address;
        private String _password;

        public RemoteSettleTerminalCallback(String szCurrency,
                                            String szAddress,
                                            int nPort,
                                            String szPassword,
                                            List<string> receiptHeader,
                                            bool center,
                                            String logoImage,
                                            bool bRemoveXML)
        {
            // Must exist before any callback runs, because lock, unlock, receipt and outcome all
            // read or write it.
            LockedTables = new Hashtable();
            _currency = szCurrency;
            _bRemoveXML = bRemoveXML;
            _receiptHeader = receiptHeader;
            _centerHeader = center;
            _logoImage = logoImage;

            _address = szAddress;
            _port = nPort;
            _password = szPassword;

            // Throws a FormatException if the currency string is not numeric, so construction
            // fails. Code 826 selects £ and 978 selects €; any other code keeps ¤.
            switch (int.Parse(szCurrency))
            {
                case 826:
                    _currencySymbol = "£";
                    break;
                case 978:
                    _currencySymbol = "€";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handshake message sent first on every till connection, declaring protocol version 2.2;
        /// it is encoded with the static till encoding, which is initialised before any instance
        /// exists.
        /// </summary>
        private byte[] deviceInfo =
                tillEncoding.GetBytes("<DEVICEINFO><PROTOCOLVERSION>2.2</PROTOCOLVERSION></DEVICEINFO>\n");


        /// <summary>
        /// Asks the till for all open checks and tables and returns their IDs, for example C12 or
        /// T5. Check entries come before table entries. If any exception occurs, it is logged and
        /// the list built up to that point, possibly empty, is returned instead of an error.
        /// </summary>
        public override RemoteStationList GetRemoteStationList(RemoteStationListRequest request)
        {
            Trace.WriteLine(DateTime.Now + " RemoteStations requested for ClerkID " + request.ClerkID.ToString());
            List<string> stations = new List<string>();
            try
            {
                XDocument list = GetCheckList();
                foreach (XElement elem in list.Element("RESPONSE").Elements("CHECK"))
                {
                    stations.Add(String.Format("C{0}", elem.Element("NUMBER").Value));
                }
                foreach (XElement elem in list.Element("RESPONSE").Elements("TABLE"))
                {
                    stations.Add(String.Format("T{0}", elem.Element("NUMBER").Value));
                }
            }
            catch (Exception ex)
            {
                // Writes the failure to both the form's log and the trace output; the same pair is
                // used throughout this class.
                Form1.Log.addEntry("Communication error with till: " + ex.Message);
                Trace.WriteLine(DateTime.Now + " Communication error with till: " + ex.Message);
            }
            return new RemoteStationList { Stations = stations.ToArray() };
        }

        /// <summary>
        /// Maps a terminal ID to the upper-cased station ID that terminal has locked. Each terminal
        /// holds at most one lock, and a station can be held by only one terminal.
        /// </summary>
        Hashtable LockedTables;

        /// <summary>
        /// Reserves a check or table for a terminal and returns its total as an integer amount. It
        /// rejects the request when the station number is zero, the station is already locked, the
        /// till marks it busy, or any till or parse error occurs. The lock is recorded only after
        /// the total has been parsed successfully.
        /// </summary>
        public override RemoteStationBillResponse RemoteStationLock(RemoteStationLockRequest request)
        {
            Trace.WriteLine(DateTime.Now + " Locked Request " + request.StationID.ToString());

            // A second lock request from the same terminal drops that terminal's old entry and
            // goes on to handle the new request, instead of rejecting it.
            if (LockedTables.ContainsKey(request.TerminalId))
            {
                Form1.Log.addEntry("**ERROR: terminal " + request.TerminalId + " requested a lock while it already had one");
                Trace.WriteLine(DateTime.Now + " **ERROR: terminal " + request.TerminalId + " requested a lock while it already had one");
                LockedTables.Remove(request.TerminalId);
            }

            RemoteStationBillResponse response = new RemoteStationBillResponse();
            response.Amount = 0;
            response.Currency = _currency;
            // The request carries the station as text; the parsed type picks the CHECK or TABLE
            // element, and the parsed number identifies it on the till.
            CheckNumber checkNum = CheckNumber.Parse(request.StationID);

            if (checkNum.number == 0)
            {
                Trace.WriteLine(DateTime.Now + " didn't lock, no table number");
                response.Confirmation = Confirmation.Rejected;
                return response;
            }

            // Compares upper-cased IDs so that t5 and T5 count as the same station when one
            // terminal holds it.
            if (LockedTables.ContainsValue(request.StationID.ToUpper()))
            {
                response.Confirmation = Confirmation.Rejected;
                Trace.WriteLine(DateTime.Now + " already locked");
                return response;
            }

            try
            {
                // Sends a filtered GETCHECKLIST request. A missing CHECK or TABLE element in the
                // reply is turned into a TillCommsException, which the catch below reports as a
                // rejection.
                XDocument checkData = GetCheckList(checkNum);

                string rootTag = (checkNum.type == checkType.CHECK) ? "CHECK" : "TABLE";

                XElement table = checkData.Element("RESPONSE").Element(rootTag);
                if (table == null)
                {
                    TillCommsException ex = new TillCommsException("Check not open");
                    ex.error = ErrorType.EDOESNOTEXIST;
                    throw ex;
                }
                // The presence of a BUSY element alone marks the station as in use on the till;
                // its content is not examined.
                if (table.Element("BUSY") != null)
                {
                    Trace.WriteLine(DateTime.Now + " Table is busy");
                    response.Confirmation = Confirmation.Rejected;
                    return response;
                }

                XElement total = table.Element("TOTAL");
                string totalText = total.Value;

                // Builds the amount by reading digits from the right and skipping the dot. For
                // example, "12.50" gives 0×1 + 5×10 + 2×100 + 1×1000 = 1250. Any other non-digit
                // character makes int.Parse throw, and the request is rejected.
                int intTotal = 0;
                int nBase = 1;
                for (int i = totalText.Length - 1; i >= 0; i--)
                {
                    char c = totalText[i];
                    if (c != '.')
                    {
                        intTotal = intTotal + (int.Parse(c.ToString() ) * nBase);
                        nBase = nBase * 10;
                    }
                }

                Trace.WriteLine(DateTime.Now + " sending total " + intTotal);
                response.Amount = intTotal;

                // Stored upper-cased so that the ContainsValue check above matches no matter what
                // case the terminal sends.
                LockedTables.Add(request.TerminalId, request.StationID.ToUpper());

                response.Confirmation = Confirmation.Accepted;
            }
            catch (Exception ex)
            {
                // Every failure in the exchange, including a check that is not open, ends as a
                // Rejected response with an amount of 0.
                Form1.Log.addEntry("Communication error with till: " + ex.Message);
                Trace.WriteLine(DateTime.Now + " Communication error with till: " + ex.Message);
                response.Confirmation = Confirmation.Rejected;
            }
            return response;
        }

        /// <summary>
        /// Frees the terminal's lock whatever station the request names. Removing a key that is not
        /// in a Hashtable does nothing, so unlocking twice is harmless.
        /// </summary>
        public override void RemoteStationUnLock(RemoteStationLockRequest request)
        {
            Trace.WriteLine(String.Format(DateTime.Now + " Unlock request {0}", request.StationID));
            LockedTables.Remove(request.TerminalId);
        }

        /// <summary>
        /// Builds a customer receipt for the station this terminal has locked, using a fresh
        /// OPENCHECK query. The lines are, in order: optional logo, header lines, blank line, date
        /// and time, rule, check number, optional check text, rule, items, rule, optional tax and
        /// service charge, and total. Each line gets the next LineID.
        /// </summary>
        public override Receipt GetReceipt(ReceiptRequest request)
        {
            Trace.WriteLine(DateTime.Now + " Receipt requested");

            // Looks up the station from the lock table rather than the request, so a receipt is
            // only tied to a check after RemoteStationLock has succeeded for this terminal.
            CheckNumber checkNum = CheckNumber.Parse((String)LockedTables[request.TerminalId]);
            List<LineItem> lines = new List<LineItem>();

            try
            {

            XDocument table = GetTable(checkNum);

            string rootTag = (checkNum.type == checkType.CHECK) ? "CHECK" : "TABLE";

            XElement check = table.Element(rootTag);

            double total = 0.0;

            int lineCount = 0;

            // The logo, when present, always takes LineID 0 so that it sits at the top.
            if (_logoImage != "")
            {
                lines.Add(new LineItem
                {
                    SortOrderId = 1,
                    LineID = lineCount++,
                    ContentType = ContentType.Image,
                    Text = _logoImage
                });
            }


            // Header lines are centred by left padding only. For example, "Welcome" has 7
            // characters, so (24 − 7) / 2 = 8 spaces are added, making it 15 wide. Lines longer
            // than 24 are left as they are.
            foreach (string str in _receiptHeader)
            {
                string text = str;

                if (_centerHeader)
                {
                    int slen = str.Length;
                    int  nSpaces = (nLineLength - slen) / 2;
                    
                    text = str.PadLeft(slen + nSpaces, ' ');
                }
                lines.Add(new LineItem
                {
                    SortOrderId = 1,
                    LineID = lineCount++,
                    ContentType = ContentType.LineItem,
                    Text = text
                });
            }

            lines.Add(new LineItem
            {
                SortOrderId = 1,
                LineID = lineCount++,
                ContentType = ContentType.Graphic,
                GraphicType = GraphicType.BlankLine
            });

            // current date and time...
            String szDate = DateTime.Now.ToString("d");

            String szTime = DateTime.Now.ToString("t");
            // Left-aligns the date in 10 columns and right-aligns the time in 14, filling the
            // 24-character width when both fit.
            String dateLine = String.Format("{0,-10}{1,14}", szDate, szTime);
            lines.Add(new LineItem 
                { 
                    SortOrderId = 1, 
                    LineID = lineCount++, 
                    ContentType = ContentType.LineItem,
                    Text = dateLine
                }
            );

            lines.Add(new LineItem
            {
                SortOrderId = 1,
                LineID = lineCount++,
                ContentType = ContentType.Graphic,
                GraphicType = GraphicType.RuleLine
            });

            // Shows the check type's enum name, then the number, centred with the same
            // half-the-slack rule as the header lines.
            string szCheckNumber = checkNum.type.ToString() + " : " + checkNum.number;

            int nSpacesRequired = (nLineLength - szCheckNumber.Length) / 2;
   
            szCheckNumber = szCheckNumber.PadLeft(szCheckNumber.Length + nSpacesRequired, ' ');


            lines.Add(new LineItem
            {
                SortOrderId = 1,
                LineID = lineCount++,
                ContentType = ContentType.LineItem,
                Text = szCheckNumber
            }
            );

            // Optional free text from the check's HEADER, centred like the check number. It is
            // skipped when there is no TEXT element.
            if (check.Element("HEADER").Element("TEXT") != null)
            {
                string headerText = check.Element("HEADER").Element("TEXT").Value;
                nSpacesRequired = (nLineLength - headerText.Length) / 2;
                headerText = headerText.PadLeft(headerText.Length + nSpacesRequired, ' ');

                lines.Add(new LineItem
                {
                    SortOrderId = 1,
                    LineID = lineCount++,
                    ContentType = ContentType.LineItem,
                    Text = headerText
                }
                );
            }

            lines.Add(new LineItem
            {
                SortOrderId = 1,
                LineID = lineCount++,
                ContentType = ContentType.Graphic,
                GraphicType = GraphicType.RuleLine
            });

            // Each child of CONTENT is one item line, and its quantity, value and text attributes
            // must all be present. The line is quantity, space, right-aligned name, space, value,
            // which fills exactly 24 characters when the name is cut to fit.
            foreach (XElement elem in check.Element("CONTENT").Elements())
            {
                string szQuantity = elem.Attribute("quantity").Value;
                string szLeftOfDecimal = "";
                string szRightOfDecimal = "";
                bool bPastDecimalPoint = false;
                int nIndex;
                for (nIndex = 0; nIndex < szQuantity.Length; nIndex++)
                {
                    if (szQuantity[nIndex] == '.')
                    {
                        bPastDecimalPoint = true;
                    }
                    else if ( bPastDecimalPoint)
                    {
                        szRightOfDecimal += szQuantity[nIndex];
                    }
                    else
                    {
                        szLeftOfDecimal += szQuantity[nIndex];
                    }
                }
                // Drops trailing fractional zeros and leading integer zeros, so "2.000" prints as
                // 2 and "1.500" as 1.5. The dot is kept only when fractional digits remain.
                szRightOfDecimal = szRightOfDecimal.TrimEnd('0');
                szLeftOfDecimal = szLeftOfDecimal.TrimStart('0');


                String szQuantityText = szLeftOfDecimal;
                if (bPastDecimalPoint && szRightOfDecimal.Length > 0)
                {
                    szQuantityText += ".";
                    szQuantityText += szRightOfDecimal;
                }

                // The value text is copied as the till sent it and padded to at least 5 characters
                // so that short prices line up on the right.
                String valueText = elem.Attribute("value").Value;
                if (valueText.Length < 5)
                {
                    valueText = valueText.PadLeft(5, ' ');
                }

                String menuItemText = elem.Attribute("text").Value;

                if ( _bRemoveXML)
                {
                    menuItemText = menuItemText.Replace("&", " ");
                    menuItemText = menuItemText.Replace("'", " ");
                    menuItemText = menuItemText.Replace("\"", " ");
                    menuItemText = menuItemText.Replace("<", " ");
                    menuItemText = menuItemText.Replace(">", " ");
                }

                // The name gets whatever width remains after the quantity, the value and two
                // separating spaces. For example, quantity "2" and value " 7.50" leave 24 − 1 − 5
                // − 2 = 16 characters.
                int lengthOfMenuItem = nLineLength - szQuantityText.Length - valueText.Length - 2;

                

                if (menuItemText.Length > lengthOfMenuItem)
                {
                    menuItemText = menuItemText.Substring(0, lengthOfMenuItem);
                }

                // Names shorter than the available width are right-aligned against the value
                // column.
                menuItemText = menuItemText.PadLeft(lengthOfMenuItem, ' ');

                lines.Add(new LineItem
                    {
                        SortOrderId = 1,
                        LineID = lineCount++,
                        Text = szQuantityText + " " + menuItemText + " " + valueText,
                        ContentType = ContentType.LineItem
                    }
                );
            }


            lines.Add(new LineItem
            {
                SortOrderId = 1,
                LineID = lineCount++,
                ContentType = ContentType.Graphic,
                GraphicType = GraphicType.RuleLine
            });

            if (check.Element("HEADER").Element("ADDONTAX") != null)
            {
                total += double.Parse(check.Element("HEADER").Element("ADDONTAX").Value);
                string taxstr = _currencySymbol + check.Element("HEADER").Element("ADDONTAX").Value;

                lines.Add(new LineItem
                {
                    SortOrderId = 1,
                    LineID = lineCount++,
                    ContentType = ContentType.LineItem,
                    Text = String.Format("Tax {0,19}", taxstr)
                }
                );
            }
            if (check.Element("HEADER").Element("SERVICECHARGE") != null)
            {
                total += double.Parse(check.Element("HEADER").Element("SERVICECHARGE").Value);
                string taxstr = _currencySymbol + check.Element("HEADER").Element("SERVICECHARGE").Value;

                lines.Add(new LineItem
                {
                    SortOrderId = 1,
                    LineID = lineCount++,
                    ContentType = ContentType.LineItem,
                    Text = String.Format("Service Charge {0,8}", taxstr)
                }
                );
            }

            // The printed total is TOTAL plus any tax and service charge. For example, 20.00 +
            // 1.00 + 2.50 gives 23.50, shown as £23.50 using the two-decimal format. double.Parse
            // uses the current culture.
            total += double.Parse( check.Element("HEADER").Element("TOTAL").Value);
            string totalString = String.Format( "{0}{1:0.00}", _currencySymbol, total);

            lines.Add(new LineItem
            {
                SortOrderId = 1,
                LineID = lineCount++,
                ContentType = ContentType.LineItem,
                Text = String.Format("Total {0,17}", totalString )
            }
            );
            }
            catch (Exception ex)
            {
                // If building fails partway, the failure is logged and the lines added so far are
                // still returned as the receipt.
                Form1.Log.addEntry("Communication error with till: " + ex.Message);
                Trace.WriteLine(DateTime.Now + " Communication error with till: " + ex.Message);
            }

            foreach ( LineItem item in lines)
            {
                Trace.WriteLine( item.Text);
            }

            // Every line is traced before returning; the receipt is always marked as a customer
            // receipt.
            return new Receipt { Type = ReceiptType.Customer,
                                 Lines = lines.ToArray()
                               };
        }

        /// <summary>
        /// Posts the settled payment back to the till for the station this terminal locked. It
        /// returns without doing anything when the outcome is null or the status is neither Ok nor
        /// OkButUnconfirmed. Each payment is sent on its own connection, and a failure is logged
        /// without stopping the remaining payments.
        /// </summary>
        public override void RemoteStationOutcome(TransactionFinalize outcome)
        {
            Trace.WriteLine(DateTime.Now + " RemoteStationOutcome requested");
            if (outcome == null)
            {
                Trace.WriteLine(DateTime.Now + " Outcome was null");
                return;
            }
            
            // Resolved before the status check, from the station this terminal locked.
            CheckNumber checkNum = CheckNumber.Parse((String)LockedTables[outcome.TerminalId]);
            if (outcome.Status != TransactionResponse.Ok &&
                outcome.Status != TransactionResponse.OkButUnconfirmed)
            {
                Trace.WriteLine(DateTime.Now + " Status was not authorised");
                return;
            }

            if (outcome.IsSplitBill && outcome.SplitBillTransactions == null)
            {
                Trace.WriteLine(DateTime.Now + " Split bill with no split transactions data");
                Form1.Log.addEntry("WARNING: split bill with no split transactions");
            }

            ArrayList payments = new ArrayList();
            // One payment is made per split transaction, carrying that split's payment type. A
            // split bill that arrives without split data falls through to the single-payment
            // branch after the warning above.
            if (outcome.IsSplitBill && outcome.SplitBillTransactions != null)
            {
                for (int i = 0; i < outcome.SplitBillTransactions.Length; i++)
                {
                    SplitBillTransaction split = outcome.SplitBillTransactions[i];
                    CheckPayment payment = new CheckPayment();
                    payment.amount = split.Amount;
                    payment.gratuity = split.GratuityAmount;
                    payment.paymentType = split.PaymentType;
                    payment.checkNum = checkNum;
                    payments.Add(payment);
                }
            }
            else
            {
                CheckPayment payment = new CheckPayment();
                // The paid amount is the original less the unpaid part. For example, 5000 − 1000
                // sends 4000. No payment type is set on this path.
                payment.amount = outcome.OriginalAmount - outcome.UnpaidAmount;
                payment.gratuity = outcome.GratuityAmount;
                payment.checkNum = checkNum;
                payments.Add(payment);
            }

            foreach (CheckPayment payment in payments)
            {
                
                try
                {
                    Trace.WriteLine(DateTime.Now + " send payment for: " +
                                    payment.amount + " + " + payment.gratuity + " to check " +
                                    payment.checkNum.ToString() + " type: " + payment.paymentType);
                    Form1.Log.addEntry("send payment for: " +
                                    payment.amount + " + " + payment.gratuity + " to check " +
                                    payment.checkNum.ToString() + " type: " + payment.paymentType);
                    SendPayment(payment);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(DateTime.Now + " Communication error with till: " + ex.Message);
                    Trace.WriteLine(DateTime.Now + " While trying to send payment for: " +
                                    payment.amount + " + " + payment.gratuity + " to check " +
                                    payment.checkNum.ToString());

                    Form1.Log.addEntry("Communication error with till: " + ex.Message);
                    Form1.Log.addEntry("While trying to send payment for: " +
                                    payment.amount + " + " + payment.gratuity + " to check " +
                                    payment.checkNum.ToString());
                }
            }
        }

        /// <summary>
        /// Opens a connection, sends the device info and password, and checks that the reply is
        /// RESPONSE with the value OK; any other reply returns null. A FAILEDERROR root element is
        /// thrown as a TillCommsException. It then sends GETCHECKLIST, with an element named after
        /// the type when a check is given, for example &lt;CHECK&gt;12&lt;/CHECK&gt;, and returns
        /// the parsed reply.
        /// </summary>
        private XDocument GetCheckList(CheckNumber checkNum = null)
        {
            TcpClient client = new TcpClient();
            client.Connect(_address, _port);
            NetworkStream stream = client.GetStream();

            // The handshake order is device info, then password, and a reply is read before any
            // request is sent.
            stream.Write(deviceInfo, 0, deviceInfo.Length);
            stream.Flush();
            byte[] arrPass =
                tillEncoding.GetBytes("<SETPASSWORD>" + _password + "</SETPASSWORD>\n");
            stream.Write(arrPass, 0, arrPass.Length);
            stream.Flush();
            StringBuilder sb_in = new StringBuilder();
            if (stream.CanRead)
            {
                byte[] response = new Byte[1024];
                int read = 0;
                do
                {
                    // Reads in 1 KB chunks until the connection closes or the buffer ends with a
                    // newline and no more data is waiting. The read > 0 test comes first, so an
                    // empty first read never indexes into the empty builder.
                    read = stream.Read(response, 0, response.Length);
                    sb_in.AppendFormat("{0}",
                        tillEncoding.GetString(response, 0, read));
                } while (read > 0 && (stream.DataAvailable || sb_in[sb_in.Length - 1] != '\n'));
            }
            XDocument doc = XDocument.Parse(sb_in.ToString());
            // The error attribute must name an ErrorType member, otherwise Enum.Parse throws an
            // ArgumentException in place of the till error.
            if (doc.Root.Name == "FAILEDERROR")
            {
                TillCommsException ex = new TillCommsException(doc.Root.Value);
                ex.error = (ErrorType)Enum.Parse(typeof(ErrorType),
                                    doc.Root.Attribute("error").Value);
                throw ex;
            }

            if (doc.Element("RESPONSE").Value != "OK")
            {
                return null;
            }

            byte[] arrMessage;
            if (checkNum != null)
            {
                arrMessage = tillEncoding.GetBytes(String.Format(
                                "<GETCHECKLIST><{0}>{1}</{0}></GETCHECKLIST>\n",
                                checkNum.type.ToString(),
                                checkNum.number));
            }
            else
            {
                arrMessage = tillEncoding.GetBytes("<GETCHECKLIST/>\n");
            }
            stream.Write(arrMessage, 0, arrMessage.Length);
            stream.Flush();
            sb_in = new StringBuilder();
            if (stream.CanRead)
            {
                byte[] response = new Byte[1024];
                int read = 0;
                do
                {
                    read = stream.Read(response, 0, response.Length);
                    sb_in.AppendFormat("{0}",
                        tillEncoding.GetString(response, 0, read));
                } while (read > 0 && (stream.DataAvailable || sb_in[sb_in.Length - 1] != '\n'));
            }
            // The connection is closed before the second reply is parsed; the handshake and the
            // request share one connection.
            stream.Close();
            client.Close();
            doc = XDocument.Parse(sb_in.ToString());
            if (doc.Root.Name == "FAILEDERROR")
            {
                TillCommsException ex = new TillCommsException(doc.Root.Value);
                ex.error = (ErrorType)Enum.Parse(typeof(ErrorType),
                                    doc.Root.Attribute("error").Value);
                throw ex;
            }


            
            return doc;
        }

        /// <summary>
        /// Uses the same handshake and error handling as GetCheckList, but sends OPENCHECK for a
        /// single CHECK or TABLE. The reply is returned whole, so GetReceipt reads the CHECK or
        /// TABLE element directly under the document.
        /// </summary>
        private XDocument GetTable(CheckNumber tableNum)
        {
            TcpClient client = new TcpClient();
            client.Connect(_address, _port);
            NetworkStream stream = client.GetStream();

            stream.Write(deviceInfo, 0, deviceInfo.Length);
            stream.Flush();
            byte[] arrPass =
                tillEncoding.GetBytes("<SETPASSWORD>" + _password + "</SETPASSWORD>\n");
            stream.Write(arrPass, 0, arrPass.Length);
            stream.Flush();
            StringBuilder sb_in = new StringBuilder();
            if (stream.CanRead)
            {
                byte[] response = new Byte[1024];
                int read = 0;
                do
                {
                    read = stream.Read(response, 0, response.Length);
                    sb_in.AppendFormat("{0}",
                        tillEncoding.GetString(response, 0, read));
                } while (read > 0 && (stream.DataAvailable || sb_in[sb_in.Length - 1] != '\n'));
            }
            XDocument doc = XDocument.Parse(sb_in.ToString());
            if (doc.Root.Name == "FAILEDERROR")
            {
                TillCommsException ex = new TillCommsException(doc.Root.Value);
                ex.error = (ErrorType)Enum.Parse(typeof(ErrorType),
                                    doc.Root.Attribute("error").Value);
                throw ex;
            }

            if (doc.Element("RESPONSE").Value != "OK")
            {
                return null;
            }

            // The type is mapped explicitly here, instead of using the enum name as GetCheckList
            // does.
            string rootTag = tableNum.type == checkType.CHECK ? "CHECK" : "TABLE";
            
            byte[] arrMessage =
                tillEncoding.GetBytes(String.Format(
                                "<OPENCHECK><{0}>{1}</{0}></OPENCHECK>\n",
                                rootTag,
                                tableNum.number));
            stream.Write(arrMessage, 0, arrMessage.Length);
            stream.Flush();
            sb_in = new StringBuilder();
            if (stream.CanRead)
            {
                byte[] response = new Byte[1024];
                int read = 0;
                do
                {
                    read = stream.Read(response, 0, response.Length);
                    sb_in.AppendFormat("{0}",
                        tillEncoding.GetString(response, 0, read));
                } while (read > 0 && (stream.DataAvailable || sb_in[sb_in.Length - 1] != '\n'));
            }
            stream.Close();
            client.Close();
            doc = XDocument.Parse(sb_in.ToString());
            if (doc.Root.Name == "FAILEDERROR")
            {
                TillCommsException ex = new TillCommsException(doc.Root.Value);
                ex.error = (ErrorType)Enum.Parse(typeof(ErrorType),
                                    doc.Root.Attribute("error").Value);
                throw ex;
            }
            return doc;
        }

        /// <summary>
        /// Sends one payment after the same handshake. Unlike the query helpers, a handshake reply
        /// other than OK throws instead of returning null, so RemoteStationOutcome's catch logs it.
        /// </summary>
        private void SendPayment(CheckPayment payment)
        {
            TcpClient client = new TcpClient();
            client.Connect(_address, _port);
            NetworkStream stream = client.GetStream();

            stream.Write(deviceInfo, 0, deviceInfo.Length);
            stream.Flush();
            byte[] arrPass =
               tillEncoding.GetBytes("<SETPASSWORD>" + _password + "</SETPASSWORD>\n");
            stream.Write(arrPass, 0, arrPass.Length);
            stream.Flush();
            StringBuilder sb_in = new StringBuilder();
            if (stream.CanRead)
            {
                byte[] response = new Byte[1024];
                int read = 0;
                do
                {
                    read = stream.Read(response, 0, response.Length);
                    sb_in.AppendFormat("{0}",
                        tillEncoding.GetString(response, 0, read));
                } while (read > 0 && (stream.DataAvailable || sb_in[sb_in.Length - 1] != '\n'));
            }
            XDocument doc = XDocument.Parse(sb_in.ToString());
            if (doc.Root.Name == "FAILEDERROR")
            {
                TillCommsException ex = new TillCommsException(doc.Root.Value);
                ex.error = (ErrorType)Enum.Parse(typeof(ErrorType),
                                    doc.Root.Attribute("error").Value);
                throw ex;
            }

            if (doc.Element("RESPONSE").Value != "OK")
            {
                throw new TillCommsException(doc.Element("RESPONSE").Value);
            }
         
            // The XML for the payment comes entirely from CheckPayment and is written without
            // adding anything.
            string strMessage = payment.GetXML(); 

            byte[] arrMessage =
                tillEncoding.GetBytes(strMessage);
            stream.Write(arrMessage, 0, arrMessage.Length);
            stream.Flush();
            sb_in = new StringBuilder();
            if (stream.CanRead)
            {
                byte[] response = new Byte[1024];
                int read = 0;
                do
                {
                    read = stream.Read(response, 0, response.Length);
                    sb_in.AppendFormat("{0}",
                        tillEncoding.GetString(response, 0, read));
                } while (read > 0 && (stream.DataAvailable || sb_in[sb_in.Length - 1] != '\n'));
            }
       
            doc = XDocument.Parse(sb_in.ToString());

            stream.Close();
            client.Close();

            // A payment counts as accepted only when RESPONSE/RESULT reads OK, ignoring case; any
            // other result text is thrown so that the caller logs it for that payment.
            string res = doc.Element("RESPONSE").Element("RESULT").Value.ToUpper();
            if (res != "OK")
            {
                throw new TillCommsException(res);
            }
        }

        /// <summary>
        /// The single code page used to encode every message sent to the till and to decode every
        /// reply; it is static and shared by all instances.
        /// </summary>
        static Encoding tillEncoding = Encoding.GetEncoding(858);

    }
}
