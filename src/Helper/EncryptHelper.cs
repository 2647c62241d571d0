/*
 * Encrypts strings with AES into Base64 text and back, using a key and IV read from the KEY and IV
 * settings when the class is first used.
 */
using OT.COM.Encryption;
using OT.COM.LogisticsUtil;
using System;
using System.Text;

namespace CounsellorBL.Helper
{
    /// <summary>
    /// 加密，解密
    /// </summary>
    public static class EncryptHelper
    {
        /// <summary>
        /// The settings are turned into bytes as UTF-16 (Encoding.Unicode), two bytes per code
        /// unit, so their length in characters sets the byte length handed to AES.
        /// </summary>
        private static readonly byte[] _Key =  Encoding.Unicode.GetBytes(Util.GetSettingString("KEY"));
        private static readonly byte[] _IV = Encoding.Unicode.GetBytes(Util.GetSettingString("IV"));
        private static readonly AES _aes = new AES();

        /// <summary>
        /// 對i_Plaintext加密
        /// </summary>
        /// <param name="i_sPlaintext">輸入明碼</param>
        /// <param name="o_sCiphertext">輸出密碼</param>
        /// <returns></returns>
        public static string Encrypt(string i_sPlaintext, out string o_sCiphertext)
        {
            // reErrStr is never assigned, so the return is always null and failures from AES
            // surface as exceptions instead.
            string reErrStr = null;
            string outString = null;
            try
            {
                byte[] encrydData = _aes.EncryptStringToByte(i_sPlaintext, _Key, _IV);
                outString = Convert.ToBase64String(encrydData);
            }
            finally
            {
                o_sCiphertext = outString;
            }
            return reErrStr;
        }

        /// <summary>
        /// 對i_Plaintext解密
        /// </summary>
        /// <param name="i_sCiphertext">輸入密碼</param>
        /// <param name="o_sPlaintext">輸出明碼</param>
        /// <returns></returns>
        public static string Decrypt(string i_sCiphertext, out string o_sPlaintext)
        {
            string reErrStr = null;
            string outString = null;
            try
            {
                // Ciphertext that is not valid Base64 throws FormatException here, before any
                // decryption is attempted.
                byte[] encrydData = Convert.FromBase64String(i_sCiphertext);
                outString = _aes.DecryptByteToString(encrydData, _Key, _IV);
            }
            finally
            {
                o_sPlaintext = outString;
            }
            return reErrStr;
        }
    }
}
