/*
 * Decrypts a Base64 string encrypted with Triple DES and returns it as UTF-8 text. The key is
 * derived from the password by PasswordDeriveBytes without salt, and the IV is fixed, so the same
 * password and ciphertext always give the same text; the encrypting side must derive the key the
 * same way.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace zenlera.ASyncWorker.Shared
{
  public static class Tools
  {
    public static string DecryptMsg(string _enc, string _pwd)
    {
      // Null or empty input returns an empty string without using the password.
      if (String.IsNullOrEmpty(_enc))
        return "";

      TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
      des.IV = new byte[8];
      PasswordDeriveBytes pdb = new PasswordDeriveBytes(_pwd, new byte[0]);
      des.Key = pdb.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);
      byte[] buffer = Convert.FromBase64String(_enc);
      MemoryStream ms = new MemoryStream(_enc.Length);
      CryptoStream encStream = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
      encStream.Write(buffer, 0, buffer.Length);
      // FlushFinalBlock decrypts the last block and strips the padding; a wrong password can fail
      // here with a CryptographicException.
      encStream.FlushFinalBlock();
      byte[] text = new byte[ms.Length];
      ms.Position = 0;
      ms.Read(text, 0, (int)ms.Length);
      encStream.Close();
      return Encoding.UTF8.GetString(text);
    }
  }
}
