// Helper for the stand-ins: makes the encrypted appSettings values of src/App.config,
// the way Form1.Decrypt reads them. Usage: mono Encrypt.exe KEY TEXT...
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

class Encrypt
{
    static void Main(string[] args)
    {
        using (Aes encryptor = Aes.Create())
        {
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(args[0], new byte[13]);
            encryptor.Key = pdb.GetBytes(32);
            encryptor.IV = pdb.GetBytes(16);
            for (int i = 1; i < args.Length; i++)
            {
                byte[] clearBytes = Encoding.Unicode.GetBytes(args[i]);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(clearBytes, 0, clearBytes.Length);
                    }
                    Console.WriteLine(args[i] + " " + Convert.ToBase64String(ms.ToArray()));
                }
            }
        }
    }
}
