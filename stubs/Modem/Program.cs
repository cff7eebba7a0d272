// Zastupce GSM modemu (zarizeni, ktere tyto stroje nemaji), ne skutecny modem: odpovida na AT prikazy, ktere posila
// SmsManager, jako modem v textovem rezimu se zapnutym echem, na jednom konci dvojice pseudoterminalu ze socat; SMS drzi v pameti.
// Spusteni: dotnet run --project stubs/Modem -- <cesta k portu>; radek napsany sem jako "<cislo> <text>" je prichozi SMS.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Threading;

namespace Modem
{
    internal class Program
    {
        private static SerialPort _port;
        private static readonly Dictionary<int, (string Cislo, string Text, DateTime Datum)> Zpravy = new Dictionary<int, (string, string, DateTime)>();
        private static int _index;
        private static int _reference;

        private static void Main(string[] args)
        {
            _port = new SerialPort(args[0], 9600, Parity.None, 8, StopBits.One);
            _port.Open();
            new Thread(Prikazy) { IsBackground = true }.Start();
            string radek;
            while ((radek = Console.ReadLine()) != null)
            {
                int mezera = radek.IndexOf(' ');
                if (mezera < 1)
                {
                    continue;
                }
                lock (Zpravy)
                {
                    Zpravy[++_index] = (radek.Substring(0, mezera), radek.Substring(mezera + 1), DateTime.Now);
                    Odpovez("+CMTI: \"SM\"," + _index);
                }
            }
        }

        private static void Prikazy()
        {
            while (true)
            {
                var prikaz = _port.ReadTo("\r");
                // A real modem in text mode sends a "> " prompt after AT+CMGS and echoes the typed
                // text; this stub sends no prompt and echoes only the command line.
                var text = prikaz.StartsWith("AT+CMGS=") ? _port.ReadTo("\x1a") : null;
                lock (Zpravy)
                {
                    _port.Write(prikaz + "\r"); //echo
                    Thread.Sleep(100); //odpoved prijde az po echu
                    Odpovez(Zpracuj(prikaz, text));
                }
            }
        }

        private static string Zpracuj(string prikaz, string text)
        {
            if (prikaz == "AT+CMGF=1")
            {
                return "OK";
            }
            if (text != null)
            {
                var cislo = prikaz.Split('"')[1];
                if (cislo == "")
                {
                    return "ERROR";
                }
                Console.WriteLine("SMS pro " + cislo + ": " + text);
                return "+CMGS: " + ++_reference + "\r\n\r\nOK";
            }
            int.TryParse(prikaz.Substring(prikaz.IndexOf('=') + 1), out int index);
            if (!Zpravy.TryGetValue(index, out var sms))
            {
                return "ERROR";
            }
            if (prikaz.StartsWith("AT+CMGR="))
            {
                // Every read reports REC UNREAD here, while a real modem reports REC READ once the
                // message has been read.
                return "+CMGR: \"REC UNREAD\",\"" + sms.Cislo + "\",,\"" + sms.Datum.ToString("yy/MM/dd,HH:mm:sszz", CultureInfo.InvariantCulture) + "\"\r\n" + sms.Text + "\r\n\r\nOK";
            }
            if (prikaz.StartsWith("AT+CMGD="))
            {
                Zpravy.Remove(index);
                Console.WriteLine("Zprava " + index + " smazana");
                return "OK";
            }
            return "ERROR";
        }

        private static void Odpovez(string odpoved)
        {
            _port.Write("\r\n" + odpoved + "\r\n");
        }
    }
}
