// Stand-in for the outside library OT.COM.Encryption: AES (CBC, PKCS7) through
// System.Security.Cryptography.Aes.
using System.Security.Cryptography;
using System.Text;

namespace OT.COM.Encryption
{
	public class AES
	{
		public byte[] EncryptStringToByte(string i_sPlaintext, byte[] i_baKey, byte[] i_baIV)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = i_baKey;
				return aes.EncryptCbc(Encoding.UTF8.GetBytes(i_sPlaintext), i_baIV);
			}
		}

		public string DecryptByteToString(byte[] i_baCiphertext, byte[] i_baKey, byte[] i_baIV)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = i_baKey;
				return Encoding.UTF8.GetString(aes.DecryptCbc(i_baCiphertext, i_baIV));
			}
		}
	}
}
