/*
 * Opens the serial port named by SMS_PORT, or COM9 when that variable is unset, sends one test
 * message once the port opens, and prints log lines and incoming texts until Enter is pressed.
 */
using System;
using System.IO.Ports;
using SMSManager.SMS;

namespace SMSManager
{   
	internal class Program
	{
		private static readonly SerialPort Port = new SerialPort(Environment.GetEnvironmentVariable("SMS_PORT") ?? "COM9", 9600, Parity.None, 8, StopBits.One);
		private static void Main()
		{
			var smsManager = new SmsManager(Proved, Log, Port);
			if (smsManager.Run())
			{
				// The message is sent only when Run succeeded, so the port is open and text mode
				// has been requested.
				smsManager.OdesliSms("Testovaci zprava 1", "+420123456789");
				Console.ReadLine(); //program bezi, dokud uzivatel nestiskne Enter
			}
		}
		
		/// <summary>
		/// The success flag is ignored, so failed and successful actions print alike.
		/// </summary>
		public static void Log(string zprava, bool uspesne)
		{
			Console.WriteLine(zprava);
		}

		public static void Proved(string zprava, string telefon)
		{
			Console.WriteLine("Příchozí zpráva: " + zprava);
		}
	}
}
