/*
 * Sends mail through SmtpClient using server, sender, port, SSL and credential settings loaded
 * from CustomizeDBMgr.SettingData when an instance is built. Callers can change the public
 * properties before calling Send. Send builds one message with To, CC and BCC lists and optional
 * file attachments and sends it synchronously. SendAdminMail reads an address list from the
 * SYSTEMERROR_MAIL setting and mails it with a default instance.
 */
using CounsellorBL.BLStructure;
using log4net;
using OT.COM.ArsenalDB;
using OT.COM.LogisticsUtil;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace CounsellorBL.Helper
{
    public class MailHelper
    {
        private ILog _inst;

        /// <summary>
        /// The logger is created on first use and reused for this instance after that.
        /// </summary>
        protected ILog Logger{
            get
            {
                if (null == _inst)
                {
                    _inst = LogManager.GetLogger(GetType());
                }
                return _inst;
            }
        }

        /// <summary>
        /// SMTP server
        /// </summary>
        public string SMTP { get; set; }

        public string FromAddress { get; set; }

        public string Account { get; set; }

        public string EnterCode { get; set; }

        public string Name { get; set; }

        public int Port { get; set; }

        public string ErrorMessage { get; set; }

        public bool SSL { get; set; }

        public string UseDefaultCredentials{ get; set; }


        public Encoding MyEncoding { get; set; }

        /// <summary>
        /// 初始化抓預設參數，如果需要改值自行讀取set
        /// </summary>
        public MailHelper()
        {
            // Body text is encoded as UTF-8.
            this.MyEncoding = Encoding.GetEncoding(Encoding.UTF8.HeaderName);
            // Missing setting keys leave strings null. Port defaults to 587, SSL is true only when
            // USESSL starts with y in any case (for example Yes), and Name reuses MAILACCOUNT.
            var dicSetting = CustomizeDBMgr.SettingData;
            var isSSL = dicSetting.ContainsKey("USESSL") ? dicSetting["USESSL"] : null;
            SMTP = dicSetting.ContainsKey("SMTPURL") ? dicSetting["SMTPURL"] : null;
            FromAddress = dicSetting.ContainsKey("MAILOWNERADDRESS") ? dicSetting["MAILOWNERADDRESS"] : null;
            Account = dicSetting.ContainsKey("MAILACCOUNT") ? dicSetting["MAILACCOUNT"] : null;
            EnterCode = dicSetting.ContainsKey("MAILPASS") ? dicSetting["MAILPASS"] : null;            
            Name = dicSetting.ContainsKey("MAILACCOUNT") ? dicSetting["MAILACCOUNT"] : null;
            // A MAILPORT value that is not a number throws FormatException from the constructor.
            Port = dicSetting.ContainsKey("MAILPORT") ? Convert.ToInt32(dicSetting["MAILPORT"],CultureInfo.CurrentCulture) : 587;
            SSL = isSSL?.ToLower(CultureInfo.CurrentCulture).StartsWith("y", StringComparison.OrdinalIgnoreCase) ?? false;
            this.MyEncoding = Encoding.GetEncoding(Encoding.UTF8.HeaderName);
            UseDefaultCredentials = dicSetting.ContainsKey("USEDEFAULTCREDENTIALS") ? dicSetting["USEDEFAULTCREDENTIALS"] : null;
        }

        /// <summary>
        /// Send Mail
        /// </summary>
        /// <param name="i_strSubject"></param>
        /// <param name="strBody"></param>
        /// <param name="arrayStrToAddressAndName">收件者</param>
        /// <param name="bHTML"></param>
        /// <param name="arrayStrCCAddressAndName">副本</param>
        /// <param name="arrayStrBCCAddressAndName">密件副本</param>
        /// <param name="i_lAttachPaths">附件路徑，若存在則使用自動</param>
        public string Send(string i_strSubject, string strBody, List<MailAccountInfo> arrayStrToAddressAndName, bool bHTML = true, List<MailAccountInfo> arrayStrCCAddressAndName = null, List<MailAccountInfo> arrayStrBCCAddressAndName = null, List<string> i_lAttachPaths = null)
        {
            string reStr = null;
            var subject = i_strSubject;
            Logger.Debug(string.Format(CultureInfo.CurrentCulture, "MailHelper Send Start, Title{0}", subject));
            MailMessage email = new MailMessage();
            // Sender and From are set only with a non-blank FromAddress, formatted as Name
            // followed by the address in angle brackets. A null Name leaves just the bracketed
            // address.
            if (!string.IsNullOrWhiteSpace(FromAddress))
            {
                email.Sender = new MailAddress(string.Format(CultureInfo.CurrentCulture, "{1}<{0}>", FromAddress, this.Name));
                email.From = new MailAddress(string.Format(CultureInfo.CurrentCulture, "{1}<{0}>", FromAddress, this.Name));
            }
            email.Subject = subject;
            email.IsBodyHtml = bHTML;
            email.Body = strBody;
            email.BodyEncoding = this.MyEncoding;

            //收件人的電子信箱
            if (arrayStrToAddressAndName != null)
            {
                // Recipients with a blank EMail are skipped, and only the address is used, so each
                // entry's Name is ignored; CC and BCC follow the same rule.
                for (int i = 0; i < arrayStrToAddressAndName.Count; i++)
                {
                    var strAddress = arrayStrToAddressAndName[i];
                    if (!string.IsNullOrWhiteSpace(strAddress.EMail))
                    {
                        email.To.Add(strAddress.EMail);//將收件人加入收件人列表中
                    }
                }
            }

            //收件人CC的電子信箱
            if (arrayStrCCAddressAndName != null)
            {
                for (int i = 0; i < arrayStrCCAddressAndName.Count; i++)
                {
                    var strAddress = arrayStrCCAddressAndName[i];
                    if (!string.IsNullOrWhiteSpace(strAddress.EMail))
                    {
                        email.CC.Add(strAddress.EMail);//將收件人加入收件人列表中
                    }
                }
            }

            //收件人BCC的電子信箱
            if (arrayStrBCCAddressAndName != null)
            {
                for (int i = 0; i < arrayStrBCCAddressAndName.Count; i++)
                {
                    var strAddress = arrayStrBCCAddressAndName[i];
                    if (!string.IsNullOrWhiteSpace(strAddress.EMail))
                    {
                        email.Bcc.Add(strAddress.EMail);//將收件人加入收件人列表中
                    }
                }
            }

            SmtpClient smtp = new SmtpClient(SMTP, Port);
            try
            {
                // Explicit credentials are set only when both Account and EnterCode are non-blank.
                if (!string.IsNullOrWhiteSpace(Account) && !string.IsNullOrWhiteSpace(EnterCode))
                {
                    smtp.Credentials = new NetworkCredential(Account, EnterCode);
                }

                smtp.EnableSsl = SSL;

                // UseDefaultCredentials is a string, and only true or false in any case is
                // applied. Any other value leaves the client setting unchanged.
                if (UseDefaultCredentials != null)
                {
                    switch (UseDefaultCredentials.ToLower(CultureInfo.CurrentCulture))
                    {
                        case "true":
                            smtp.UseDefaultCredentials = true;
                            break;
                        case "false":
                            smtp.UseDefaultCredentials = false;
                            break;
                    }
                }

                email.Body = strBody;
                // Attachment paths that do not exist are skipped silently. Each existing file is
                // sent as application/octet-stream, with its creation, write and access times
                // copied into the content disposition.
                if (null != i_lAttachPaths && i_lAttachPaths.Any())
                {
                    foreach (string pathPart in i_lAttachPaths)
                    {
                        if (File.Exists(pathPart))
                        {
                            Attachment attItem = new Attachment(pathPart, "application/octet-stream");
                            //建立檔案附件
                            System.Net.Mime.ContentDisposition disposition = attItem.ContentDisposition;
                            disposition.CreationDate = File.GetCreationTime(pathPart);
                            disposition.ModificationDate = File.GetLastWriteTime(pathPart);
                            disposition.ReadDate = File.GetLastAccessTime(pathPart);
                            email.Attachments.Add(attItem);
                        }
                    }
                }

                // Sending is synchronous, and any SMTP failure propagates to the caller; on
                // success the method returns null.
                smtp.Send(email); //Send Mail                
                Logger.Debug("MailHelper Send End");
            }
            finally
            {
                // The message, whose disposal also releases its attachment streams, and the client
                // are disposed on every path.
                email.Dispose();
                smtp?.Dispose();
            }
            return reStr;
        }

        /// <summary>
        /// 寄到系統管理員信箱
        /// </summary>
        /// <param name="i_sTitle"></param>
        /// <param name="i_sBody"></param>
        /// <returns></returns>
        public static string SendAdminMail(string i_sTitle, string i_sBody)
        {
            string reStr;
            try
            {
                // A non-null return from GetSetting is passed back as the error, and no mail is
                // sent.
                reStr = SystemSettingHelper.GetSetting("SYSTEMERROR_MAIL", out var p);

                if (null == reStr)
                {
                    // A blank setting value sends nothing and returns null.
                    if (null != p.key_value && 0 < p.key_value.Trim().Length)
                    {
                        // Addresses are split on semicolons or commas with empty pieces dropped,
                        // and each display name is the text before @. An entry without @ makes
                        // Substring throw, and the catch turns that into the returned message.
                        var ma = p.key_value.Split(";,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        List<MailAccountInfo> mas = new List<MailAccountInfo>();
                        foreach (var mail in ma)
                        {
                            mas.Add(new MailAccountInfo() { EMail = mail, Name =mail.Substring(0, mail.IndexOf("@", StringComparison.OrdinalIgnoreCase))});
                        }
                        MailHelper mh = new MailHelper();
                        reStr = mh.Send(i_sTitle ?? "", i_sBody, mas);
                    }
                }
            }
            catch (Exception other)
            {
                // Every exception, including SMTP failures from Send, is converted to a message
                // string instead of propagating.
                reStr = Util.GetLastExceptionMsg(other);
            }

            return reStr;
        }
    }
}
