/*
 * Loads a strong-name key from a .snk file, or from a .pfx file with its password, then prints its
 * public key token and RSA key size. If one more argument follows, it installs the key under that
 * container name. Exit codes: 2 for missing arguments, 1 when any step throws, 0 otherwise.
 */
namespace NetEncryptor.Example
{
    using System;
    using System.Security.Cryptography;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            bool pfx = args.Length > 0 && args[0].EndsWith(".pfx", StringComparison.OrdinalIgnoreCase);
            // next is the index of the optional container argument: 1 after a .snk path, 2 after a
            // .pfx path and its password; a lone KEY.pfx gives 1 < 2 and prints usage.
            int next = pfx ? 2 : 1;
            if (args.Length < next)
            {
                Console.Error.WriteLine("usage: Example.exe KEY.snk [CONTAINER] | KEY.pfx PASSWORD [CONTAINER]");
                return 2;
            }
            try
            {
                byte[] key = pfx ? StrongName.ReadPfxFile(args[0], args[1]) : StrongName.ReadSnkFile(args[0]);
                Console.WriteLine("Public key token: " + StrongName.GetPublicKeyToken(key));
                // The RSA object is built only to read its key size and is disposed at once.
                using (RSACryptoServiceProvider rsa = StrongName.ConvertToRSA(key))
                {
                    Console.WriteLine("Key size: " + rsa.KeySize + " bits");
                }
                if (args.Length > next)
                {
                    // A false result is only reported, not treated as an error.
                    bool installed = StrongName.StrongNameKeyInstall(args[next], key, key.Length);
                    Console.WriteLine((installed ? "Installed in " : "Not installed in ") + args[next]);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
