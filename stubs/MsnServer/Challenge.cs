// Stand-in for the MSN service: its check of a client's answer to a CHL challenge, the MSNP11
// challenge algorithm, written from its description.
using System;
using System.Security.Cryptography;
using System.Text;

namespace MsnServer
{
	public class Challenge
	{
		private const ulong MODULUS = 0x7FFFFFFF;
		private const ulong MULTIPLIER = 0x0E79A9C1;

		public static string Answer(string ChallengeText, string ProductId, string ProductKey)
		{
			byte[] hash = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(ChallengeText + ProductKey));
			ulong[] hashParts = new ulong[4];
			for (int i = 0; i < 4; i++)
			{
				hashParts[i] = BitConverter.ToUInt32(hash, i * 4) & MODULUS;
			}

			string text = ChallengeText + ProductId;
			text = text.PadRight(text.Length + 8 - text.Length % 8, '0');
			byte[] textBytes = Encoding.ASCII.GetBytes(text);

			ulong high = 0;
			ulong low = 0;
			for (int i = 0; i < textBytes.Length / 4; i += 2)
			{
				ulong temp = (BitConverter.ToUInt32(textBytes, i * 4) * MULTIPLIER % MODULUS) + high;
				temp = (hashParts[0] * temp + hashParts[1]) % MODULUS;
				high = (BitConverter.ToUInt32(textBytes, i * 4 + 4) + temp) % MODULUS;
				high = (hashParts[2] * high + hashParts[3]) % MODULUS;
				low += high + temp;
			}
			high = (high + hashParts[1]) % MODULUS;
			low = (low + hashParts[3]) % MODULUS;

			byte[] key = new byte[8];
			BitConverter.GetBytes((uint)high).CopyTo(key, 0);
			BitConverter.GetBytes((uint)low).CopyTo(key, 4);
			StringBuilder answer = new StringBuilder();
			for (int i = 0; i < 16; i++)
			{
				answer.Append((hash[i] ^ key[i % 8]).ToString("x2"));
			}
			return answer.ToString();
		}
	}
}
