/*
 * Converts RSA key pairs between .NET RSA objects and the CryptoAPI private-key blob layout used
 * by strong-name key files, and derives public key tokens from such blobs through the mscoree
 * strong-name functions. An .snk file's bytes are parsed into an RSA object only to check the
 * header, then returned unchanged. A .pfx file's exportable private key is written into the same
 * blob layout. GetPublicKeyTokenBytes passes a blob to native code, copies the token into managed
 * memory and frees each native buffer it received. ToHex and FromHex move bytes to and from hex
 * text.
 */
namespace NetEncryptor
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    internal class StrongName
    {
        /// <summary>
        /// Returns the error code of the last failing strong-name call, so it is called right after
        /// a false result and before any other strong-name call can replace that code.
        /// </summary>
        [DllImport("mscoree.dll", CharSet = CharSet.Auto)]
        private static extern uint StrongNameErrorInfo();

        [DllImport("mscoree.dll", CharSet = CharSet.Auto)]
        private static extern Boolean StrongNameKeyDelete(string container);

        [DllImport("mscoree.dll", CharSet = CharSet.Auto)]
        public static extern bool StrongNameKeyInstall(
            [MarshalAs(UnmanagedType.LPWStr)] string wszKeyContainer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pbKeyBlob,
            int cbKeyBlob
        );

        [DllImport("mscoree.dll", CharSet = CharSet.Auto)]
        private static extern bool StrongNameGetPublicKey(
            [MarshalAs(UnmanagedType.LPWStr)] string wszKeyContainer,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pbKeyBlob,
            [MarshalAs(UnmanagedType.U4)] Int32 cbKeyBlob,
            out System.IntPtr ppbPublicKeyBlob,
            [MarshalAs(UnmanagedType.U4)] out Int32 pcbPublicKeyBlob
        );

        [DllImport("mscoree.dll", CharSet = CharSet.Auto)]
        private static extern bool StrongNameTokenFromPublicKey(
            [In] System.IntPtr pbPublicKeyBlob,
            int cbPublicKeyBlob,
            out System.IntPtr ppbStrongNameToken,
            [MarshalAs(UnmanagedType.U4)] out Int32 pcbStrongNameToken
        );

        [DllImport("mscoree.dll", CharSet = CharSet.Auto)]
        private static extern void StrongNameFreeBuffer(System.IntPtr pbMemory);


        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern UInt32 GetCurrentProcessId();

        /// <summary>
        /// Each byte becomes two upper-case hex digits with no separator, so {0x0A, 0xFF} gives
        /// "0AFF" and the string is always twice the array length.
        /// </summary>
        public static string ToHex(Byte[] data)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i].ToString("X2")); // Wrap latest byte into HEX format and append to the string
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the string two characters at a time as base 16, accepting either letter case, so
        /// "0aff" gives {0x0A, 0xFF}. An odd-length string makes Substring throw at its last
        /// character, and a non-hex pair makes Convert.ToByte throw.
        /// </summary>
        public static byte[] FromHex(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// Both pointers start at zero so the finally block frees only the buffers the native calls
        /// actually returned, whether the method returns or throws.
        /// </summary>
        public static byte[] GetPublicKeyTokenBytes(byte[] strongName)
        {
            IntPtr pb = IntPtr.Zero;
            IntPtr sn = IntPtr.Zero;

            try
            {
                Int32 pbSize;
                // A null container name makes the native call take the key from the blob itself.
                // The public key it returns sits in a native buffer that must be released with
                // StrongNameFreeBuffer.
                if (!StrongNameGetPublicKey(null, strongName, strongName.Length, out pb, out pbSize))
                {
                    uint error = StrongNameErrorInfo();
                    throw new InvalidOperationException("StrongNameGetPublicKey failed Error code: " + error);
                }

                int snSize; // Strongname token size 
                if (!StrongNameTokenFromPublicKey(pb, pbSize, out sn, out snSize))
                {
                    uint error = StrongNameErrorInfo();
                    throw new InvalidOperationException("StrongNameTokenFromPublicKey failed Error code: " + error);
                }
                // The token is copied into a managed array before returning because the finally
                // block frees the native buffer it was read from.
                byte[] token = new byte[snSize];
                System.Runtime.InteropServices.Marshal.Copy(sn, token, 0, snSize);
                return token;
            }
            finally
            {
                if (pb != IntPtr.Zero)
                    StrongNameFreeBuffer(pb);
                if (sn != IntPtr.Zero)
                    StrongNameFreeBuffer(sn);
            }
        }

        /// <summary>
        /// An n-byte token becomes a string of 2n upper-case hex characters.
        /// </summary>
        public static string GetPublicKeyToken(byte[] strongName)
        {
            return ToHex(GetPublicKeyTokenBytes(strongName));
        }
        
        /// <summary>
        /// Parses a private-key blob: a 16-byte header, then the exponent and the key parts. Each
        /// part is stored little-endian and is reversed here into the big-endian order
        /// RSAParameters expects. A header field other than the expected value throws
        /// CryptographicException before any key data is read.
        /// </summary>
        public static RSACryptoServiceProvider ConvertToRSA(byte[] strongname)
        {
            using (MemoryStream ms = new MemoryStream(strongname))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    byte keyType = reader.ReadByte();
                    if (keyType != 0x07)
                    {
                        throw new CryptographicException("Invalid Strongname key type");
                    }

                    byte version = reader.ReadByte();
                    if (version != 0x02)
                    {
                        throw new CryptographicException("Invalid Strongname version");
                    }

                    ushort reserved = reader.ReadUInt16();

                    uint algId = reader.ReadUInt32();
                    if (algId != 0x00002400)
                    {
                        throw new CryptographicException("Invalid Strongname algorithm");
                    }

                    string rsa2 = new string(reader.ReadChars(4));
                    if (rsa2 != "RSA2")
                    {
                        throw new CryptographicException("Invalid Strongname header");
                    }

                    // Part sizes follow from the bit length. For 1024 bits the modulus and D take
                    // 128 bytes each, and P, Q, DP, DQ and InverseQ take 64 each. With the 16-byte
                    // header and 4-byte exponent, the whole blob is 596 bytes.
                    int keySize = (int)reader.ReadUInt32();
                    RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(keySize);
                    RSAParameters p = new RSAParameters();
                    p.Exponent = Reverse(reader.ReadBytes(4));
                    p.Modulus = Reverse(reader.ReadBytes(keySize / 8));
                    p.P = Reverse(reader.ReadBytes(keySize / 16));
                    p.Q = Reverse(reader.ReadBytes(keySize / 16));
                    p.DP = Reverse(reader.ReadBytes(keySize / 16));
                    p.DQ = Reverse(reader.ReadBytes(keySize / 16));
                    p.InverseQ = Reverse(reader.ReadBytes(keySize / 16));
                    p.D = Reverse(reader.ReadBytes(keySize / 8));
                    rsa.ImportParameters(p);
                    return rsa;
                }
            }
        }

        /// <summary>
        /// Writes the same layout that ConvertToRSA reads. ExportParameters(true) needs an
        /// exportable private key and throws otherwise.
        /// </summary>
        public static byte[] ConvertToStrongName(RSA rsa)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(ms))
                {
                    RSAParameters p = rsa.ExportParameters(true);

                    byte keyType = 0x07;
                    byte version = 0x02;
                    ushort reserved = 0x0000;
                    uint algId = 0x00002400;

                    writer.Write(keyType);
                    writer.Write(version);
                    writer.Write(reserved);
                    writer.Write(algId);
                    byte[] rsa2 = System.Text.Encoding.ASCII.GetBytes("RSA2");
                    uint keySize = (uint)rsa.KeySize;
                    writer.Write(rsa2);
                    writer.Write(keySize);
                    byte[] exponent = Reverse(p.Exponent);
                    // The blob's exponent field is fixed at 4 bytes, while RSAParameters may hold
                    // fewer. The reversed bytes therefore go into a zeroed 4-byte array, so
                    // exponent {01,00,01} (65537) is written as 01 00 01 00.
                    byte[] exponent2 = new byte[4];
                    Array.Clear(exponent2, 0, exponent2.Length);
                    exponent.CopyTo(exponent2, 0);
                    writer.Write(exponent2); // exponent
                    writer.Write(Reverse(p.Modulus));//modulus
                    writer.Write(Reverse(p.P));
                    writer.Write(Reverse(p.Q));
                    writer.Write(Reverse(p.DP));
                    writer.Write(Reverse(p.DQ));
                    writer.Write(Reverse(p.InverseQ));
                    writer.Write(Reverse(p.D));
                }
                // ToArray is called after the writer's using block has flushed and closed the
                // stream; a MemoryStream still allows ToArray once closed.
                return ms.ToArray();
            }

        }

        /// <summary>
        /// Exportable is what lets ConvertToStrongName export the private parameters. MachineKeySet
        /// places the imported key in the machine key store instead of the user's.
        /// </summary>
        public static byte[] ReadPfxFile(string filename, string password)
        {
            X509Certificate2 cert = new X509Certificate2(filename,
                        password,
                        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);

            return ConvertToStrongName(cert.PrivateKey as RSA);
        }

        public static byte[] ReadSnkFile(string filename)
        {
            byte[] ret = null;
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // The whole file is read in one call, and the int cast limits it to files
                    // under 2 GB.
                    int l = (int)br.BaseStream.Length;
                    ret = br.ReadBytes(l);
                }
            }
            // The result is disposed at once. The call only makes a file with a wrong header throw a
            // CryptographicException before its bytes are returned.
            ConvertToRSA(ret).Dispose();
            return ret;
        }

        /// <summary>
        /// Returns a new array with the byte order flipped and leaves the input untouched. It
        /// converts between the little-endian blob and big-endian RSAParameters in both directions,
        /// and an empty array gives an empty array.
        /// </summary>
        private static byte[] Reverse(byte[] input)
        {
            int len = input.Length;
            byte[] output = new byte[len];
            int i = 0;
            int j = len - 1;
            while (i < len)
            {
                output[j] = input[i];
                ++i;
                --j;
            }
            return output;
        }

    }
}
