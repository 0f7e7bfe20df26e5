using System;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Management;

using System.Security.Cryptography;

namespace AMInst
{
	/// <summary>
	/// Creates encrypted and decrypted vals
	/// </summary>
	public class Crypting
	{
		public Crypting()
		{
		}

		/// <summary>
		/// Encrypts a byte array
		/// </summary>
		/// <param name="clearData"></param>
		/// <param name="Key"></param>
		/// <param name="IV"></param>
		/// <returns></returns>
		public byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV) 
		{
			// The caller reads the result from this stream only after the CryptoStream is closed.
			MemoryStream ms = new MemoryStream();

			Rijndael alg = Rijndael.Create();

			// The setters throw unless Key is 16, 24 or 32 bytes and IV is 16 bytes, the default
			// block size.
			alg.Key = Key;
			alg.IV = IV;

			CryptoStream cs = new CryptoStream(
				ms, alg.CreateEncryptor(), CryptoStreamMode.Write);


			// Default PKCS7 padding always adds at least one byte. 20 bytes become 32, and empty
			// input still becomes one 16-byte block.
			cs.Write(clearData, 0, clearData.Length);
			// Close flushes the final padded block into ms, so ToArray must come after it or the
			// last block is lost.
			cs.Close();
			byte[] encryptedData = ms.ToArray();
			return encryptedData;
		}


		/// <summary>
		/// Encrypts a string
		/// </summary>
		/// <param name="clearText"></param>
		/// <param name="Password"></param>
		/// <returns></returns>
		public string Encrypt(string clearText, string Password) 
		{
			// First we need to turn the input string into a byte array.
			byte[] clearBytes = 
				System.Text.Encoding.Unicode.GetBytes(clearText);

			// Then, we need to turn the password into Key and IV
			// We are using salt to make it harder to guess our key
			// using a dictionary attack.
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
				new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00}); // salt placeholder

			// Now get the key/IV and do the encryption using the
			// function that accepts byte arrays.
			// Using PasswordDeriveBytes object we are first getting
			// 32 bytes for the Key 
			// (the default Rijndael key length is 256bit = 32bytes)
			// and then 16 bytes for the IV.
			// IV is used to prevent the same plaintext encrypting
			// to the same ciphertext.

			byte [] encryptedData = Encrypt(clearBytes, 
				pdb.GetBytes(32), pdb.GetBytes(16));

			// Now we need to turn the resulting byte array into a string.
			// A common mistake would be to use an Encoding class for that.
			// It does not work because not all byte values can be
			// represented by characters.
			// We are going to be using Base64 encoding that is designed
			// exactly for what we are trying to do.

			return Convert.ToBase64String(encryptedData);
		}

	}
}
