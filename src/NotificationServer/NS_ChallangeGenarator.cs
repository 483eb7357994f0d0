/*
 * Computes a challenge response from a client ID, a product ID and challenge data. An MD5 hex
 * digest of the challenge plus the client ID supplies four 31-bit key words. The challenge plus
 * the product ID is zero-padded and read as 32-bit words, which are folded in pairs with those
 * keys modulo CHALLENGE_MODULUS into two values, high and low. These are byte-swapped and joined
 * into one 64-bit value, which is XORed over both halves of the digest.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Org.Mentalis.Network.ProxySocket;
using System.Resources;

namespace MsnClient.NotificationServer
    {
    /// <summary>
    /// This class computes an encrypted challange that has been made for us by the Notification Server service
    /// </summary>
    public class ChallangeGenarator
        {
        private const long CHALLENGE_MULTIPLIER = 242854337L;
        private const long CHALLENGE_MODULUS = 2147483647L;

        /// <summary>
        /// The chunk loop expects every character code to print as exactly two hex digits, so each
        /// 4-character chunk yields one 8-digit word.
        /// </summary>
        public static string CreateChallengeResponse(string ClientID, string ProductID, string ChallengeData)
            {
            int[] key = new int[4];
            string sHashInput = ChallengeData + ClientID;
            string sHash = CreateMD5HexString(sHashInput);
          
            string keyHexCalc = sHash;
            
            for (int i = 0; i < key.Length; i++) 
                {
                // Each 8-digit slice of the digest is byte-reversed before parsing, so "0a1b2c3d"
                // becomes "3d2c1b0a". The mask then clears the sign bit, so every key word is
                // non-negative.
                key[i] = Convert.ToInt32("0x" + HexSwap(keyHexCalc.Substring(0, 8)),16);
                key[i] = key[i] & 0x7fffffff;
                keyHexCalc = keyHexCalc.Remove(0, 8);
                }

            string hexChallStr = ChallengeData + ProductID;
            // This adds 1 to 8 zeros. A 36-character string gains 4 and becomes 40, while a
            // 40-character string gains 8 and becomes 48, so the word count below is always even.
            hexChallStr = hexChallStr.PadRight(hexChallStr.Length + (8 - (hexChallStr.Length % 8)), '0');    
            int[] hexChall = new int[(hexChallStr.Length / 4)];

            for(int i=0;i<hexChall.Length;i++)  
                {
                // For example, the chunk "1234" gives the character codes "31323334", which are
                // swapped to "34333231" before parsing.
                string sChunk = hexChallStr.Substring(i * 4, 4);
                string sChunkHex = "";
                foreach(char r in sChunk)
                    {
                    sChunkHex += string.Format("{0:x}", (int)r);
                    }
                        
                sChunkHex = HexSwap(sChunkHex);
                hexChall[i] = Convert.ToInt32("0x" + sChunkHex,16);
                }

            long high = 0;
            long low = 0;

            // Each pass uses two words. The value of high carries into the next pair, and low adds
            // up both results of every pair with no reduction until after the loop.
            for (int i = 0; i < (hexChall.Length - 1); i += 2) 
                {
                long temp = hexChall[i];
                temp = temp * CHALLENGE_MULTIPLIER % CHALLENGE_MODULUS + high;
                temp = (key[0]*temp+key[1]) % CHALLENGE_MODULUS;
                high = (hexChall[i+1] + temp) % CHALLENGE_MODULUS;
                high = (key[2]*high + key[3]) % CHALLENGE_MODULUS;
                low = low + high+temp;
                }
                
            high = (high + key[1]) % CHALLENGE_MODULUS;
            keyHexCalc = HexSwap(string.Format("{0:x8}", high));
            high = Convert.ToInt64("0x" + keyHexCalc, 16);

            low = (low + key[3]) % CHALLENGE_MODULUS;
            keyHexCalc = HexSwap(string.Format("{0:x8}", low));
            low = Convert.ToInt64("0x" + keyHexCalc, 16);

            long key64 = (((high << 32)+low));
            // Each 16-digit half of the digest is XORed with the same key64, giving 32 lowercase
            // hex characters in total.
            return string.Format("{0:x16}",
                      (Convert.ToInt64(sHash.Substring(0, 16), 16) ^ key64)) +
                      string.Format("{0:x16}", (Convert.ToInt64(sHash.Substring(16, 16), 16) ^ key64));
            }

        /// <summary>
        /// Used to get the desired MD5 hash
        /// </summary>
        /// <param name="Input"></param>
        /// <returns></returns>
        private static string CreateMD5HexString(string Input)
            {            
            // Hashes the UTF-8 bytes and writes each of the 16 digest bytes as two hex digits,
            // giving the 32 characters that both the key slices and the final XOR read.
            System.Security.Cryptography.MD5CryptoServiceProvider x = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] bs = System.Text.Encoding.UTF8.GetBytes(Input);
            bs = x.ComputeHash(bs);
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            foreach (byte b in bs)
                {
                s.Append(b.ToString("x2").ToLower());
                }
            return s.ToString();
            }

        ///<summary>
        /// Used to make a hexadecimal reverse swap - e.g. AABB => BBAA
        ///</summary>
        ///<param name="In"></param>
        ///<returns></returns>
        private static string HexSwap(string In)
            {
            // Takes two characters at a time from the end, so "AABBCC" becomes "CCBBAA". An odd
            // leftover digit gets a leading zero, so "ABC" becomes "BC0A".
            string Result = string.Empty;
            while (In.Length > 0) 
                {
                In = In.PadLeft(2,'0');
                Result += In.Substring(In.Length - 2,2);
                In = In.Remove(In.Length-2,2);
                }
            return Result;
            }
        /// <summary>
        /// Prints the response for fixed sample inputs when this runs as the console entry point.
        /// </summary>
        [STAThread()]
        private static void Main() 
            {
            Console.Out.WriteLine(ChallangeGenarator.CreateChallengeResponse("CFHUR$52U_{VIX5T","PROD0101{0RM?UBW","25112399212607327262"));
            }
        }
    }
