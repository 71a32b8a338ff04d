/*
 * Builds the window and wires the program from App.config appSettings. It sets the static
 * defaultCheckType and Log, passes the till and receipt settings to a
 * RemoteSettleTerminalCallback, and hands that callback to a RemoteSettleBridge on TerminalPort.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;
using PS.Terminal.Link.Bridge;

namespace RenleVik
{
    public partial class Form1 : Form
    {
        public static checkType defaultCheckType = checkType.CHECK;
        public static Log Log;

        private RemoteSettleBridge _bridge;

        public Form1()
        {
            InitializeComponent();
            Log = new Log(listLog);

            NameValueCollection settings = ConfigurationManager.AppSettings;
            // Enum.Parse here is case-sensitive and throws on a missing or unknown name, as the
            // int and bool parses below do, so a bad appSettings entry makes the constructor fail.
            defaultCheckType = (checkType)Enum.Parse(typeof(checkType), settings["DefaultCheckType"]);
            RemoteSettleTerminalCallback callback = new RemoteSettleTerminalCallback(
                settings["Currency"],
                settings["TillAddress"],
                int.Parse(settings["TillPort"]),
                settings["TillPassword"],
                settings["ReceiptHeader"].Split('|').ToList(),
                bool.Parse(settings["CenterHeader"]),
                settings["LogoImage"],
                bool.Parse(settings["RemoveXML"]));
            _bridge = new RemoteSettleBridge(callback, int.Parse(settings["TerminalPort"]));

            Log.addEntry("Listening for terminals on port " + settings["TerminalPort"] +
                         ", till at " + settings["TillAddress"] + ":" + settings["TillPort"]);
        }
    }
}
