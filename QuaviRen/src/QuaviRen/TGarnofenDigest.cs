/*
 * Builds the two authorization values for a request. A driver code of 32 characters from a
 * 32-symbol alphabet is unpacked into 20 bytes and used as the salt for PBKDF2 over the password.
 * The 20-byte result keys an HMAC-SHA1 over the creation time, method, address and body. The
 * constructor only stores the six strings, and CreateDigest runs the whole chain. It returns the
 * time and the hex digest, or null if any step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QuaviRen
{
    public class TGarnofenDigest
    {
        private readonly string _password;
        private readonly string _driverCode;
        private readonly string _requestBody;
        private readonly string _requestAddr;
        /// <summary>
        /// Hashed first and also returned unchanged as the first list element.
        /// </summary>
        private readonly string _createdDT;
        private readonly string _method;

        public List<string> CreateDigest()
        {
            try
            {
                // Dashes are stripped first. A code of any length other than 32 gives a
                // zero-filled salt, not an error.
                var DriverCode32 = FromBase32(_driverCode);
                byte[] KeyDigest;
                // 8192 iterations over the ASCII password bytes. 20 bytes are taken, the key size
                // of the HMAC-SHA1 used in GetSecureHeader.
                using (Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(Encoding.ASCII.GetBytes(_password), DriverCode32, 8192))
                {
                    KeyDigest = rfc2898DeriveBytes.GetBytes(20);
                }
                return GetSecureHeader(KeyDigest, _method, _requestAddr, _requestBody, _createdDT);
            }
            catch (Exception)
            {
                // Any failure comes back as null, so the result must be checked before reading its
                // two values.
                return null;
            }
        }

        public TGarnofenDigest(
            string APassword, string ADriverCode,
            string method, string ARequestBody, string ARequestAddr, string ACreatedDT)
        {
            _password = APassword;
            _driverCode = ADriverCode;
            _requestBody = ARequestBody;
            _requestAddr = ARequestAddr;
            _createdDT = ACreatedDT;
            _method = method;
        }

        private List<string> GetSecureHeader(
          byte[] AKeyDigest, string method, string ALink, string ABody, string ACreatedDT)
        {
            try
            {
                List<string> HeaderValues = new List<string>();
                //Формирование шифра
                HMAC hmac = HMAC.Create("HMACSHA1");
                hmac.Key = AKeyDigest;
                // The message is time, method, address and then the body if it is non-empty,
                // joined with no separator. Changing this order changes every digest.
                byte[] output = Encoding.Default.GetBytes(ACreatedDT).ToArray();
                output = output.Concat(Encoding.Default.GetBytes(method).ToArray()).ToArray();
                output = output.Concat(Encoding.Default.GetBytes(ALink).ToArray()).ToArray();
                //если ABody не null добавляем его
                if (!string.IsNullOrEmpty(ABody)) output = output.Concat(Encoding.Default.GetBytes(ABody).ToArray()).ToArray();

                // BitConverter gives uppercase hex pairs joined by dashes (0A-1B-...). Removing
                // the dashes leaves 40 characters for the 20-byte hash.
                var digest = BitConverter.ToString(hmac.ComputeHash(output)).Replace("-", "");
                hmac.Clear();
                //Добавление времени и значения шифра в массив для авторизации в api
                HeaderValues.Add(ACreatedDT);
                HeaderValues.Add(digest);

                // Index 0 holds the time and index 1 holds the digest.
                return HeaderValues;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Поразрядное «И»
        /// </summary>
        private static byte BinAnd(byte AByte, byte AShift)
        {
            try
            {
                // Keeps the low AShift bits and moves them to the top of the byte, where the next
                // output byte begins. For example, AByte 22 (10110) with AShift 2 keeps 10 and
                // returns 128. A shift outside 1..7 returns the byte unchanged.
                switch (AShift)
                {
                    case 1:
                        return (byte)((AByte & 1) << 7);
                    case 2:
                        return (byte)((AByte & 3) << 6);
                    case 3:
                        return (byte)((AByte & 7) << 5);
                    case 4:
                        return (byte)((AByte & 15) << 4);
                    case 5:
                        return (byte)((AByte & 31) << 3);
                    case 6:
                        return (byte)((AByte & 63) << 2);
                    case 7:
                        return (byte)((AByte & 127) << 1);
                    default:
                        return AByte;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private byte[] FromBase32(string AKey)
        {
            // Each character holds 5 bits, so 32 characters give exactly the 160 bits of these 20
            // bytes.
            byte[] bKey = new byte[20];
            AKey = AKey.Replace("-", "");
            if (AKey.Length == 32)
            {
                try
                {
                    // iShift counts the leftover bits held at the top of v, and i is the index of
                    // the last character read.
                    int iShift = 0;
                    int v = 0;
                    int i = -1;
                    for (int ii = 0; ii < 20; ii++)
                    {
                        bool stay = true;
                        i++;
                        int vx = 0;
                        int lb = v;
                        // Adding 1 makes CB zero for a character outside the alphabet, lower-case
                        // included. That byte is then written as 0.
                        int CB = "0123456789ABCDEFGHJKMNPQRSTVWXYZ".IndexOf(AKey[i]) + 1;
                        if (CB > 0)
                        {
                            // With four or more leftover bits, one character completes the byte.
                            // For example, 4 left plus the top 4 of its 5 bits, and its low bit is
                            // kept for the next byte.
                            if (iShift > 3)
                            {
                                iShift = Math.Abs(3 - iShift);
                                lb = lb + ((CB - 1) >> iShift);
                                stay = false;
                            }
                            else
                            {
                                // With three or fewer leftover bits, this character's 5 bits sit
                                // just below them, and a second character supplies 3 - iShift
                                // more. For the first byte: 0 left, shift 3, then the top 3 bits
                                // of the next character, keeping its low 2.
                                iShift = 3 - iShift;
                                lb = lb + ((CB - 1) << iShift);
                            }
                            vx = lb;
                            if (stay)
                            {
                                i++;
                                // The alphabet and a valid key are both 32 long. This stops the
                                // read past the last character on the 20th byte, which is already
                                // full by then.
                                if ("0123456789ABCDEFGHJKMNPQRSTVWXYZ".Length > i)
                                {
                                    CB = "0123456789ABCDEFGHJKMNPQRSTVWXYZ".IndexOf(AKey[i]) + 1;
                                    if (CB > 0)
                                    {
                                        lb = CB - 1;
                                        iShift = 5 - iShift;
                                        vx = vx + (lb >> iShift);
                                        v = BinAnd((byte)lb, (byte)iShift);
                                    }
                                }
                            }
                            else
                                v = BinAnd((byte)(CB - 1), (byte)iShift);
                        }
                        // Bits are placed without overlap, so vx stays within 0..255 before the
                        // cast.
                        bKey.SetValue((byte)vx, ii);
                    }
                }
                catch (Exception)
                {
                    // An exception gives the same 20 zero bytes as a key of the wrong length.
                    return new byte[20];
                }
            }
            return bKey;
        }
    }
}
