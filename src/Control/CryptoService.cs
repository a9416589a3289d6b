/*
 * Decrypts base64 text into a string. DecryptString turns the configured private key and a fixed
 * ASCII salt into key bytes, runs Rijndael decryption over the data, and reads the plain bytes as
 * UTF-16 text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DrariVex.Model;

namespace DrariVex.Control;

internal class CryptoService
{
	private static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
	{
		MemoryStream memoryStream = new MemoryStream();
		Rijndael rijndael = Rijndael.Create();
		rijndael.Key = Key;
		rijndael.IV = IV;
		CryptoStream cryptoStream = new CryptoStream(memoryStream, rijndael.CreateDecryptor(), CryptoStreamMode.Write);
		cryptoStream.Write(cipherData, 0, cipherData.Length);
		cryptoStream.Close();
		return memoryStream.ToArray();
	}

	public static string DecryptString(string cipherText)
	{
		byte[] array = Convert.FromBase64String(cipherText);
		PasswordDeriveBytes passwordDeriveBytes = new PasswordDeriveBytes(Config.getPrivateKey(), Encoding.ASCII.GetBytes("<SALT_PLACEHOLDER>"));
		// The first GetBytes call gives the 32-byte key and the second gives the 16-byte IV, both
		// from the same deriver, so swapping these calls changes both values.
		byte[] array2 = Decrypt(array, passwordDeriveBytes.GetBytes(32), passwordDeriveBytes.GetBytes(16));
		return Encoding.Unicode.GetString(array2);
	}
}
