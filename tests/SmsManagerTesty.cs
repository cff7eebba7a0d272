/*
 * Tests SmsManager over a socat pseudoterminal pair made fresh for each test in its own temporary
 * folder: the manager gets the sms end and the test reads and writes the modem end directly. Spust
 * builds a manager whose callbacks collect received messages and log lines under locks, starts it
 * and checks that the first command is text mode. Each test then reads the manager's commands with
 * ReadTo and writes modem replies framed by CR LF, and waits on the collected logs with Cekej.
 * Dispose closes both ports before killing socat and deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using SMSManager;
using Xunit;

namespace Testy
{
    // Test hraje modem na druhem konci dvojice pseudoterminalu ze socat: vidi kazdy zapsany bajt a voli kazdou odpoved.
    public class SmsManagerTesty : IDisposable
    {
        /// <summary>
        /// A field initializer runs before the constructor, so the folder exists when socat creates
        /// its links in it.
        /// </summary>
        private readonly string _slozka = Directory.CreateTempSubdirectory().FullName;
        private readonly Process _socat;
        private readonly SerialPort _modem;
        private SerialPort _port;
        private readonly List<string> _logy = new List<string>();
        private readonly List<string> _prijate = new List<string>();

        public SmsManagerTesty()
        {
            // raw with echo=0 passes bytes unchanged without pseudoterminal echo, so any echo the
            // manager sees is what the test writes; link= gives both ends fixed names in the
            // folder.
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={_slozka}/modem pty,raw,echo=0,link={_slozka}/sms");
            // socat creates the links some time after it starts, so the test polls for them.
            Cekej(() => File.Exists(_slozka + "/modem") && File.Exists(_slozka + "/sms"));
            // The 5 s timeout makes a missing command fail the test with a TimeoutException
            // instead of hanging.
            _modem = new SerialPort(_slozka + "/modem") { ReadTimeout = 5000 };
            _modem.Open();
        }

        public void Dispose()
        {
            // _port stays null in tests that never call Spust.
            _port?.Close();
            _modem.Close();
            _socat.Kill();
            Directory.Delete(_slozka, true);
        }

        private static void Cekej(Func<bool> podminka)
        {
            // Polls up to 50 times at 100 ms, about 5 s, then checks once more, so a late success
            // passes and a timeout fails the assertion.
            for (int i = 0; i < 50 && !podminka(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(podminka());
        }

        /// <summary>
        /// ReadTo returns the text before the carriage return and consumes the delimiter.
        /// </summary>
        private string Prikaz() { return _modem.ReadTo("\r"); }
        private void Odpovez(string odpoved) { _modem.Write("\r\n" + odpoved + "\r\n"); }
        /// <summary>
        /// Sends the reply in two writes 200 ms apart, so the manager must join a reply that
        /// arrives in pieces; with delka 3, "\r\n+CM" goes first.
        /// </summary>
        private void OdpovezPoCastech(string odpoved, int delka) { _modem.Write("\r\n" + odpoved.Substring(0, delka)); Thread.Sleep(200); _modem.Write(odpoved.Substring(delka) + "\r\n"); }
        /// <summary>
        /// Copies under the lock because the log callback runs off the test thread.
        /// </summary>
        private string[] Logy() { lock (_logy) return _logy.ToArray(); }

        private SmsManager Spust()
        {
            _port = new SerialPort(_slozka + "/sms", 9600, Parity.None, 8, StopBits.One);
            // The first callback receives (text, phone) of an incoming SMS, the second (log line,
            // success flag); the flag is not used here.
            var manager = new SmsManager((zprava, telefon) => { lock (_prijate) _prijate.Add(telefon + ": " + zprava); }, (zprava, uspesna) => { lock (_logy) _logy.Add(zprava); }, _port);
            Assert.True(manager.Run());
            // The tests go on without answering this command.
            Assert.Equal("AT+CMGF=1", Prikaz());
            return manager;
        }

        [Fact]
        public async Task Start_OtevrePortNastaviTextovyRezimAOdesleTestovaciSms()
        {
            var vystup = new StringWriter();
            var puvodniVystup = Console.Out;
            var puvodniVstup = Console.In;
            Console.SetOut(TextWriter.Synchronized(vystup));
            // Empty input, so any console read by the program gets end of input at once.
            Console.SetIn(new StringReader(""));
            Environment.SetEnvironmentVariable("SMS_PORT", _slozka + "/sms");
            try
            {
                // The program's entry point runs with SMS_PORT pointing at the sms end; awaiting
                // it below requires it to finish by itself.
                var main = Task.Run(() => typeof(SmsManager).Assembly.EntryPoint.Invoke(null, null));
                Assert.Equal("AT+CMGF=1", Prikaz());
                Odpovez("OK");
                // The command and the text are read together up to Ctrl-Z, with the carriage
                // return between them; 145 is the international number type.
                Assert.Equal("AT+CMGS=\"+420123456789\",145\rTestovaci zprava 1", _modem.ReadTo("\x1a"));
                Odpovez("+CMGS: 1\r\n\r\nOK");
                Cekej(() => vystup.ToString().Contains(" ODESLANÁ ZPRÁVA +420123456789: Testovaci zprava 1 - AKCE PROVEDENA"));
                await main;
            }
            finally
            {
                Console.SetOut(puvodniVystup);
                Console.SetIn(puvodniVstup);
            }
        }

        [Fact]
        public void Odeslani_ChybaModemu_ZalogujeNeprovedenou()
        {
            Spust().OdesliSms("Ahoj", "+420111222333");
            Assert.Equal("AT+CMGS=\"+420111222333\",145\rAhoj", _modem.ReadTo("\x1a"));
            Odpovez("ERROR");
            Cekej(() => Logy().Length == 2);
            // The raw error reply is logged first, then the summary marked not done.
            Assert.Equal("\r\nERROR\r\n", Logy()[0]);
            Assert.EndsWith(" ODESLANÁ ZPRÁVA +420111222333: Ahoj - AKCE NEPROVEDENA", Logy()[1]);
        }

        [Fact]
        public void Odeslani_BehemPrace_CekaVeFronteAPrioritniJdePrvni()
        {
            var manager = Spust();
            manager.OdesliSms("prvni", "1");
            manager.OdesliSms("bezna", "2");
            manager.OdesliSms("prioritni", "3", true);
            // prvni is already being sent when the other two are queued, so the priority message
            // overtakes bezna: the modem sees 1, 3, 2, each answered before the next command is
            // read.
            foreach (var cislo in new[] { "1", "3", "2" })
            {
                Assert.StartsWith("AT+CMGS=\"" + cislo + "\",145\r", _modem.ReadTo("\x1a"));
                Odpovez("+CMGS: " + cislo + "\r\n\r\nOK");
            }
            Cekej(() => Logy().Length == 3);
            Assert.EndsWith(" ODESLANÁ ZPRÁVA 1: prvni - AKCE PROVEDENA", Logy()[0]);
            Assert.EndsWith(" ODESLANÁ ZPRÁVA 3: prioritni - AKCE PROVEDENA", Logy()[1]);
            Assert.EndsWith(" ODESLANÁ ZPRÁVA 2: bezna - AKCE PROVEDENA", Logy()[2]);
        }

        [Theory]
        [InlineData("Ahoj robote", "Ahoj robote")]
        [InlineData("00410068006F006A", "Ahoj")]
        [InlineData("123456", "123456")]
        public void Prijem_PrecteOhlasiASmazeZpravu(string text, string ocekavany)
        {
            Spust();
            OdpovezPoCastech("+CMTI: \"SM\",3", 3);
            Assert.Equal("AT+CMGR=3", Prikaz());
            // The test echoes the command itself, then replies after 200 ms in two pieces split 20
            // characters in.
            _modem.Write("AT+CMGR=3\r");
            Thread.Sleep(200);
            OdpovezPoCastech("+CMGR: \"REC UNREAD\",\"+420777888999\",,\"26/12/11,10:20:30+04\"\r\n" + text + "\r\n\r\nOK", 20);
            Assert.Equal("AT+CMGD=3", Prikaz());
            Odpovez("OK");
            Cekej(() => Logy().Length == 2);
            // 26/12/11,10:20:30+04 is expected as 2026-12-11 10:20:30 with the zone part not
            // applied, formatted in the current culture.
            var datum = new DateTime(2026, 12, 11, 10, 20, 30).ToString();
            Assert.Equal(datum + " PŘIJATÁ SMS OD +420777888999: " + ocekavany + " - AKCE PROVEDENA", Logy()[0]);
            Assert.Equal(datum + " ODSTRANĚNÍ ZPRÁVY +420777888999: " + ocekavany + " - AKCE PROVEDENA", Logy()[1]);
            Assert.Equal(new[] { "+420777888999: " + ocekavany }, _prijate);
        }

        [Fact]
        public void Run_NeexistujiciPort_VratiFalse()
        {
            // The path does not exist, so opening fails and Run reports false.
            var manager = new SmsManager((zprava, telefon) => { }, (zprava, uspesna) => { }, new SerialPort(_slozka + "/neni"));
            Assert.False(manager.Run());
        }
    }
}
