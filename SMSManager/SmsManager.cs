/*
 * Drives a GSM modem over a serial port with text-mode AT commands, running one exchange at a
 * time: sending a message, reading a message the modem announced, or deleting it after it was
 * read. Callers submit outgoing texts through OdesliSms, while the port's DataReceived handler
 * buffers replies and hands each complete one to Signal. An OK or ERROR reply goes to
 * AkceProvedena, which logs the finished step and starts the next one from the queues. The
 * caller's thread and the port thread touch the queues and state only under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SMSManager.SMS;

namespace SMSManager
{
    /// <summary>
    /// Kind of the exchange in progress; AkceProvedena uses it to pick the log text and whether to
    /// report the message to the receive callback.
    /// </summary>
    internal enum TypZpravy
    {
		OdchoziZprava,
		PrichoziZprava,
		OdstraneniZpravy,
		Nenastaven
	}

    public class SmsManager
    {
	    private readonly SerialPort _port;
        private const string SMSMOD = "AT+CMGF=1\r";
        private const string PIN = "AT+CPIN=\"0000\"\r";
        private const string ODESLI = "AT+CMGS=\"";
        private const string ODSTRAN = "AT+CMGD=";
        private const string PRECTIZPRAVU = "AT+CMGR=";
        private const string POTVRZENI = "OK";
        private const string CHYBA = "ERROR";
        private const string PRIJETI = "CMTI";
        private const string PRIJATA = "CMGR";
		
        readonly Queue<Odeslat> _prioritniOdeslani = new Queue<Odeslat>();
        readonly Queue<Odeslat> _odeslani = new Queue<Odeslat>();
        readonly Queue<Prijmout> _prijeti = new Queue<Prijmout>();
        private TypZpravy _typZravy = TypZpravy.Nenastaven;
		
        /// <summary>
        /// 0 means idle, 1 a send or delete is awaiting OK or ERROR, 2 a read whose message still
        /// has to be deleted; AkceProvedena counts it down.
        /// </summary>
        private int _zamek;
        private readonly object _synchronizace = new object(); //fronty a stav sdili vlakno programu a vlakno portu
        /// <summary>
        /// Collects chunks from the port until a complete reply is present.
        /// </summary>
        private string _prijem = "";
        /// <summary>
        /// Message of the current exchange; log lines and the delete command take their data from
        /// it.
        /// </summary>
        private Sms _zprava;
	    private string _log;
		
	    private readonly PrijataZprava _prijataZprava;
	    private readonly Logovani _logovani;

	    public delegate void PrijataZprava(string zprava, string telefon);
	    public delegate void Logovani(string zprava, bool uspesna);

	    public SmsManager(PrijataZprava prijataZprava, Logovani logovani, SerialPort port)
	    {
		    _prijataZprava = prijataZprava;
		    _logovani = logovani;
		    _port = port;
			_port.DataReceived += port_DataPrijata;
	    }

	    /// <summary>
	    /// Returns false when opening or writing fails; the modem's OK to AT+CMGF arrives while
	    /// idle and starts nothing.
	    /// </summary>
	    public bool Run() //funkce pro otevreni portu a nastaveni modu vysílání smiček
		{
			try //try pro případ nevalidního portu, již není nutné řešit dále
		    {
				_port.Open();
			    _port.Write(SMSMOD);
			    Thread.Sleep(3000);
				return true;
			}
			catch (Exception)
			{
			    return false;
		    }
		}

	    public void OdesliSms(string text, string prijemce, bool prioritni = false) //funkce, která posílá modu data ~ pouze textová, režim PDU není implementován.
	    {
		    var odesli = new Odeslat {Prioritni = prioritni, Cislo = prijemce, Text = text, Datum = DateTime.Now};
		    lock (_synchronizace)
		    {
			    //pokud je zámek v nule, není nic rozpracováno, zprávu lze odeslat hned.
			    if (_zamek == 0)
			    {
				    OdchoziZprava(odesli);
				    return;
			    }
			    // Queued sends wait until the current exchange ends; reads the modem announced go
			    // before priority sends, and priority sends go before normal ones.
			    if (prioritni)
			    {
				    _prioritniOdeslani.Enqueue(odesli);
					return;
			    }
			    _odeslani.Enqueue(odesli);
		    }
	    }


	    /// <summary>
	    /// Called only under the lock with no exchange pending; Ctrl+Z (char 26) ends the text,
	    /// after which the modem answers OK or ERROR.
	    /// </summary>
	    private void OdchoziZprava(Sms sms)
	    {
		    _zamek = 1;
		    _zprava = sms;
		    _typZravy = TypZpravy.OdchoziZprava;
			_port.Write(ODESLI + sms.Cislo + "\",145\r" + sms.Text + ((char)26));
	    }

	    private void PrichoziZprava(Sms sms)
	    {
		    // Level 2 makes AkceProvedena delete the message after its read succeeds; the type is
		    // set later, when Signal sees CMGR.
		    _zamek = 2;
		    _zprava = sms;
		    var prijmout = _zprava as Prijmout;
		    _port.Write(PRECTIZPRAVU + prijmout.CisloZpravy + "\r");
	    }

	    public void OdstranZpravu() //maze zpravu
	    {
		    _typZravy = TypZpravy.OdstraneniZpravy;
		    var prijmout = _zprava as Prijmout;
		    if (prijmout != null)
		    {
			    _port.Write(ODSTRAN + prijmout.CisloZpravy + "\r");
		    }
	    }

	    private void ZpracujZpravu(string prikaz)
	    {
		    //odstraneni znaku +CMGR:  a odstraneni CMS uvozovek a odstraneni prebytecnych znaku
		    var zprava = prikaz.Substring(1, prikaz.Length - 9);
		    zprava = zprava.Replace("\n", "");
		    zprava = zprava.Replace("\"", "");
		    int index = zprava.IndexOf("\r", StringComparison.Ordinal);
		    // After quotes are removed, the header's comma fields give the sender at index 1, the
		    // date at 3 and the time at 4, whose first 8 characters are parsed.
		    var data = zprava.Substring(0, index).Split(',');
		    var text = zprava.Substring(index + 1);
		    if (KontrolaHex(text)) //kontrola, že v kódování Hexa
		    {
			    try
			    {
				    // Each pair of hex digits becomes one byte and the bytes decode as UTF-16
				    // big-endian, so "0041" gives bytes 00 41 and the text "A".
				    byte[] bytes = Enumerable.Range(0, text.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(text.Substring(x, 2), 16)).ToArray();
				    text = System.Text.Encoding.BigEndianUnicode.GetString(bytes);
				}
				catch { }
		    }
		    // The storage index of the pending read is carried over so that OdstranZpravu deletes
		    // the same slot.
		    var puvodni = _zprava as Prijmout;
		    var sms = new Prijmout
		    {
				CisloZpravy = puvodni != null ? puvodni.CisloZpravy : 0,
				Cislo = data[1],
				Datum = DateTime.ParseExact(data[3] + " " + data[4].Substring(0, 8), "yy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
				Text = text
		    };
		    _zprava = sms;
	    }

	    private void Signal(string prikaz)
	    {
		    // The first buffer containing CMGR only marks the exchange as a read; a later one
		    // holds the message and is parsed.
		    if (prikaz.Contains(PRIJATA))
			{
			    if (_typZravy != TypZpravy.PrichoziZprava)
			    {
				    _typZravy = TypZpravy.PrichoziZprava;
			    }
			    else
			    {
				    ZpracujZpravu(prikaz);
			    }
		    }
		    if (prikaz.Contains(PRIJETI)) //pokud je napárováno příjetí
		    {
				// All digits in the buffer are joined, so +CMTI: "SM",3 yields index 3.
				int.TryParse(Regex.Replace(prikaz, "[^\\d]", ""), out int i);
				//vytvoření dočasné zpráv, nutné k meziuložení data
			    var prijata = new Prijmout {CisloZpravy = i};
			    if (_zamek == 0)
			    {
				    PrichoziZprava(prijata);
			    }
			    else
			    {
				    _prijeti.Enqueue(prijata);
			    }
		    }
		    // Checked after parsing, so a message and its OK arriving in one buffer are logged
		    // with the parsed data.
		    if (prikaz.Contains(POTVRZENI))
		    {
				AkceProvedena();
			}
			if (prikaz.Contains(CHYBA))
		    {
				_logovani(prikaz,false);
				AkceProvedena(false);
			}
	    }

	    private void AkceProvedena(bool uspesna = true)
	    {
		    switch (_typZravy)
		    {
				case TypZpravy.OdchoziZprava:
					_log = _zprava.Datum + " ODESLANÁ ZPRÁVA " + _zprava.Cislo + ": " + _zprava.Text;
					if (uspesna)
					{
						_log = _log + " - AKCE PROVEDENA";
					}
					else
				    {
						_log = _log + " - AKCE NEPROVEDENA";
					}
					_logovani(_log, uspesna);
					_typZravy = TypZpravy.Nenastaven;
					break;
				case TypZpravy.PrichoziZprava:
					_log = _zprava.Datum + " PŘIJATÁ SMS OD " + _zprava.Cislo + ": " + _zprava.Text;
					if (uspesna)
					{
						_log = _log + " - AKCE PROVEDENA";
					}
					else
					{
						_log = _log + " - AKCE NEPROVEDENA";
					}
					_logovani(_log, uspesna);
					_prijataZprava(_zprava.Text, _zprava.Cislo);
					_typZravy = TypZpravy.Nenastaven;
					break;
				case TypZpravy.OdstraneniZpravy:
					_log = _zprava.Datum + " ODSTRANĚNÍ ZPRÁVY " + _zprava.Cislo + ": " + _zprava.Text;
					if (uspesna)
					{
						_log = _log + " - AKCE PROVEDENA";
					}
					else
					{
						_log = _log + " - AKCE NEPROVEDENA";
					}
					_logovani(_log, uspesna);
					break;
		    }
		    // After a read, level 2 sends the delete and drops to 1; the delete's OK then reaches
		    // the queue checks below.
		    if (_zamek > 1)
		    {
			    OdstranZpravu();
			    _zamek--;
			    return;
		    }
		    if (_prijeti.Count > 0)
		    {
			    PrichoziZprava(_prijeti.Dequeue());
			    return;
		    }
		    if (_prioritniOdeslani.Count > 0)
		    {
			    OdchoziZprava(_prioritniOdeslani.Dequeue());
			    return;
		    }
		    if (_odeslani.Count > 0)
		    {
			    OdchoziZprava(_odeslani.Dequeue());
			    return;
		    }
		    // Nothing left to start, so the manager goes idle and OdesliSms may write directly
		    // again.
		    if (_zamek > 0)
		    {
			    _zamek--;
		    }
	    }

	    public bool KontrolaHex(string text)
        {
            // The whole string must be hex digits, with no other characters.
            const string hex = @"\A\b[0-9a-fA-F]+\b\Z";
            return text.Length % 4 == 0 && Regex.IsMatch(text, hex); //znak v UCS2 ma vzdy 4 hexa cislice
        }

        private void port_DataPrijata(object sender, SerialDataReceivedEventArgs e)
        {
	        lock (_synchronizace)
	        {
		        _prijem += _port.ReadExisting();
		        //odpoved muze prijit po castech: zpracuje se az cely radek, prectena zprava az s koncovym OK
		        if (!_prijem.EndsWith("\r") && !_prijem.EndsWith("\n") || _prijem.Contains(PRIJATA + ":") && !_prijem.Contains("\r\n\r\n" + POTVRZENI + "\r\n"))
		        {
			        return;
		        }
		        Signal(_prijem);
		        _prijem = "";
	        }
        }
    }
}
