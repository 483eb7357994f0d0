// Stand-in for the MSN service: the accounts it knows, read from a text file.
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MsnServer
{
	public class Group
	{
		public string Name;
		public string Id;
		public ArrayList Contacts = new ArrayList();
	}

	public class Account
	{
		public string Email;
		public string Password;
		public string Nick;
		public ArrayList Groups = new ArrayList();

		public bool Lists(string Email)
		{
			foreach (Group g in Groups)
			{
				if (g.Contacts.Contains(Email)) return true;
			}
			return false;
		}

		/// <summary>
		/// Each contact once, in the order the groups list them.
		/// </summary>
		public ArrayList Contacts()
		{
			ArrayList contacts = new ArrayList();
			foreach (Group g in Groups)
			{
				foreach (string c in g.Contacts)
				{
					if (!contacts.Contains(c)) contacts.Add(c);
				}
			}
			return contacts;
		}

		/// <summary>
		/// Reads lines of "e-mail | password | nickname | group: contact, contact; group: contact".
		/// </summary>
		public static Hashtable Load(string Path)
		{
			Hashtable accounts = new Hashtable();
			foreach (string line in File.ReadAllLines(Path))
			{
				if (line.Trim() == "" || line.TrimStart().StartsWith("#")) continue;
				string[] fields = line.Split('|');
				Account a = new Account();
				a.Email = fields[0].Trim();
				a.Password = fields[1].Trim();
				a.Nick = fields[2].Trim();
				foreach (string groupText in (fields.Length > 3 ? fields[3] : "").Split(';'))
				{
					string[] parts = groupText.Split(':');
					if (parts[0].Trim() == "") continue;
					Group g = new Group();
					g.Name = parts[0].Trim();
					g.Id = MakeGuid(a.Email + "/" + g.Name);
					foreach (string c in (parts.Length > 1 ? parts[1] : "").Split(','))
					{
						if (c.Trim() != "") g.Contacts.Add(c.Trim());
					}
					a.Groups.Add(g);
				}
				accounts[a.Email] = a;
			}
			return accounts;
		}

		public static string MakeGuid(string Seed)
		{
			return new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Seed))).ToString();
		}
	}
}
