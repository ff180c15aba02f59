/*
 * Decrypts a Base64 string laid out as 32 bytes of salt, then 32 bytes of IV, then the ciphertext.
 * The key is derived from the passphrase and salt with Rfc2898DeriveBytes (1000 iterations,
 * default SHA-1) to 32 bytes. Rijndael with a 256-bit block, CBC mode and PKCS7 padding then
 * decrypts the rest, and the result is read as UTF-8 text.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ERA.Licensing {
	internal class StringCipher {
		private const int Keysize = 256;
		private const int DerivationIterations = 1000;

		/// <summary>
		/// Any error inside the try, such as a wrong passphrase failing the padding check, returns
		/// null. Errors from Convert.FromBase64String occur before the try and reach the caller.
		/// </summary>
		public static string Decrypt (string cipherText, string passPhrase) {
			var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);

			var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();

			var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();

			var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2)
				.Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2))
				.ToArray();

			using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations)) {
				try {
					var keyBytes = password.GetBytes(Keysize / 8);
					using (var symmetricKey = new RijndaelManaged()) {
						symmetricKey.BlockSize = 256;
						symmetricKey.Mode = CipherMode.CBC;
						symmetricKey.Padding = PaddingMode.PKCS7;
						using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes)) {
							using (var memoryStream = new MemoryStream(cipherTextBytes)) {
								using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read)) {
									// Padding only adds bytes, so a buffer the size of the
									// ciphertext is large enough; the returned count trims the
									// unused tail.
									var plainTextBytes = new byte[cipherTextBytes.Length];
									var decryptedByteCount =
										cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
									memoryStream.Close();
									cryptoStream.Close();
									return System.Text.Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
								}
							}
						}
					}
				}
				catch (Exception) {
					return null;
				}
			}
		}
	}
}
