/*
 * Checks that Crypting.Encrypt gives Base64 text that a Rijndael decryptor, keyed by the same
 * password, turns back into the plain text, and that another password gives other output.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using AMInst;
using Xunit;

namespace Setup.Tests
{
	public class CryptingTests
	{
		[Fact]
		public void EncryptGivesBase64ThatTheSameKeyDecrypts()
		{
			string encrypted = new Crypting().Encrypt("Geheim 123", "first password");

			Assert.Equal("Geheim 123", Decrypt(encrypted, "first password"));
			Assert.NotEqual(encrypted, new Crypting().Encrypt("Geheim 123", "second password"));
		}

		/// <summary>
		/// The key derivation of Crypting.Encrypt, run backwards
		/// </summary>
		private static string Decrypt(string base64, string password)
		{
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, new byte[13]);
			Rijndael alg = Rijndael.Create();
			// Key and IV are drawn in turn from one PasswordDeriveBytes stream, so swapping these
			// two calls gives other bytes and the decryption fails.
			alg.Key = pdb.GetBytes(32);
			alg.IV = pdb.GetBytes(16);
			byte[] data = Convert.FromBase64String(base64);
			return Encoding.Unicode.GetString(alg.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
		}
	}
}
