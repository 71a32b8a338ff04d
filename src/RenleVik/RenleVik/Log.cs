using System;
using System.Windows.Forms;

namespace RenleVik
{
    // The window's log: one timestamped line an entry, added on the UI thread
    public class Log
    {
        private ListBox _list;

        public Log(ListBox list)
        {
            _list = list;
        }

        public void addEntry(string text)
        {
            string line = DateTime.Now.ToString("G") + "  " + text;
            // BeginInvoke needs the handle, so entries made before the window exists, such as the
            // start line, are added directly.
            if (_list.IsHandleCreated)
                _list.BeginInvoke((MethodInvoker)delegate { _list.Items.Add(line); });
            else
                _list.Items.Add(line);
        }
    }
}
