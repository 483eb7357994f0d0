// Stand-in for Passport (a sign-in service; no real tokens or crypto): over HTTPS on localhost,
// the nexus names its login page, and the login page gives a ticket for a right password.
using System;
using System.Collections;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace MsnServer
{
	public class Passport
	{
		private static X509Certificate2 FCertificate;

		public static void LoadCertificate(string Path)
		{
			FCertificate = new X509Certificate2(Path, "");
		}

		public static void Run(TcpClient Client)
		{
			try
			{
				SslStream ssl = new SslStream(Client.GetStream());
				ssl.AuthenticateAsServer(FCertificate, false, SslProtocols.Tls12, false);
				Connection connection = new Connection(Client, ssl);
				string request = connection.ReadLine();
				Hashtable headers = new Hashtable();
				string line;
				while ((line = connection.ReadLine()) != null && line != "")
				{
					int colon = line.IndexOf(':');
					if (colon > 0) headers[line.Substring(0, colon).Trim().ToLower()] = line.Substring(colon + 1).Trim();
				}
				Console.Out.WriteLine("Passport >> " + request);
				connection.Send(Answer(request.Split(' ')[1], headers) + "Content-Length: 0\r\nConnection: close\r\n\r\n");
				connection.Close();
			}
			catch (Exception ex)
			{
				Console.Out.WriteLine("Passport: " + ex.Message);
				Client.Close();
			}
		}

		private static string Answer(string Path, Hashtable Headers)
		{
			if (Path.StartsWith("/rdr/pprdr.asp"))
			{
				string host = Headers["host"] == null ? Program.HOST + ":" + Program.PASSPORT_PORT : (string)Headers["host"];
				return "HTTP/1.1 200 OK\r\nPassportURLs: DARealm=Passport.Net,DALogin=" + host + "/login2.srf,ConfigVersion=16\r\n";
			}
			if (!Path.StartsWith("/login2.srf"))
			{
				return "HTTP/1.1 404 Not Found\r\n";
			}
			string authorization = Headers["authorization"] == null ? "" : (string)Headers["authorization"];
			string email = Uri.UnescapeDataString(Regex.Match(authorization, "sign-in=([^,]*)").Groups[1].Value);
			string password = Uri.UnescapeDataString(Regex.Match(authorization, "pwd=([^,]*)").Groups[1].Value);
			Account account = (Account)Program.FAccounts[email];
			if (account == null || account.Password != password)
			{
				return "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Passport1.4 da-status=failed,srealm=Passport.NET,ts=-3,prompt\r\n";
			}
			string ticket = Program.RandomDigits(24);
			lock (Program.FLock)
			{
				Program.FPassportTickets[ticket] = email;
			}
			return "HTTP/1.1 200 OK\r\nAuthentication-Info: Passport1.4 da-status=success,tname=MSPAuth,tname=MSPProf,tname=MSPSec,from-PP='t=" + ticket + "&p=" + Program.RandomDigits(24) + "',ru=http://messenger.msn.com\r\n";
		}
	}
}
