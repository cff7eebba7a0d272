/*
 * Holds the number, text and time shared by outgoing messages, which add a priority flag, and read
 * messages, which add the modem's storage index.
 */
using System;

namespace SMSManager
{
    public abstract class Sms
    {
        public string Cislo { get; set; }

        public string Text { get; set; }

        public DateTime Datum { get; set; }
    }
}

namespace SMSManager.SMS
{
    internal class Odeslat : Sms
    {
        public bool Prioritni { get; set; }
    }

    internal class Prijmout : Sms
    {
        public int CisloZpravy { get; set; }
    }
}
