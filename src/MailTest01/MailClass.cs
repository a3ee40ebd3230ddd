/*
 * Sends one HTML mail message using the settings held in a MailConfig. SendMail first checks the
 * config and the message, then picks a transport by port. Port 465 goes through the older
 * System.Web.Mail API on a separate thread that the caller waits for. Every other port goes
 * through System.Net.Mail.SmtpClient. Send errors from either path reach the caller of SendMail,
 * but an incomplete config or an empty message returns without sending or reporting anything.
 */
using System;
using System.Text;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.ExceptionServices;

namespace MailTest01
{
    public class MailClass
    {
        private readonly MailConfig mc;
        public MailClass(MailConfig mc)
        {
            this.mc = mc;
        }

        /// <summary>
        /// 電子郵件
        /// </summary>
        /// <param name="msg">欲發出的訊息</param>
        public void SendMail(string msg)
         {
            // This returns silently when any required string setting or msg is null or empty, so
            // the caller gets no error; for example, a recipient of "" makes the call return at
            // once.
            if (!CheckData() || msg == null || msg == "")
            {
                return;
            }

            try
            {
                //587、25 或其他 port
                if (mc.StmpPort == 587 || mc.StmpPort == 25 || mc.StmpPort != 465)
                {
                    // This branch is reached for every port except 465, because the last test
                    // catches all remaining values; a port such as 2525 also uses SmtpClient.
                    Mail587(msg);
                }
                //465
                else if(mc.StmpPort == 465)
                {
                    //啟動寄mail功能
                    Exception error = null;
                    // The delegate stores any exception in the captured local rather than letting
                    // it end the worker thread unhandled.
                    ThreadStart ts = new ThreadStart(delegate
                    {
                        try { Mail465(msg); }
                        catch (Exception ex) { error = ex; }
                    });
                    Thread writethread = new Thread(ts);
                    writethread.Start();
                    writethread.Join();      //等它寄完，並將其例外交回呼叫端
                    // Capture().Throw() rethrows the exception on the calling thread and keeps the
                    // worker's original stack trace.
                    if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
                }



            }
            catch
            {
                throw;
            }

        }

        #region Port為587，爲STARTTLS加密協議
        /// <summary>
        /// FUNCTION: MailClass port為587 可執行緒
        /// </summary>
        /// <param name="msg">HTML郵件字串</param>
        private void Mail587(string msg)
             {
            //建立MAIL
            try
            {
                //設定發送者的姓名及電郵地址
                MailMessage myMail = new System.Net.Mail.MailMessage();
                // The display name comes from MailUserName, and an address that does not parse
                // makes the constructor throw FormatException.
                myMail.From = new System.Net.Mail.MailAddress(mc.FormAddress, mc.MailUserName);
                myMail.To.Add(mc.MailToAddress);
                myMail.Priority = MailPriority.Normal;
                myMail.Subject = mc.MailTitle; //郵件標題
                myMail.Body = msg; //郵件內容
                myMail.IsBodyHtml = true;
                myMail.BodyEncoding = Encoding.UTF8;

                SmtpClient mySmtp = new SmtpClient(mc.StmpServer, mc.StmpPort);                 //SMTP設定:IP、Port
                mySmtp.Credentials = new System.Net.NetworkCredential(mc.Account, mc.Password);            //以這組帳密與伺服器端驗證
                // With EnableSsl true, SmtpClient upgrades the connection with STARTTLS after
                // connecting, as on 587; it does not start TLS on connect.
                mySmtp.EnableSsl = mc.EnableSsl;	    //是否啟動SSL




                try
                {
                    mySmtp.Send(myMail);                       //進行Email的寄送(同步)
                }
                finally
                {
                    // This runs whether Send succeeds or throws, so both objects are released
                    // before any exception leaves this method.
                    mySmtp.Dispose();                   //註銷，寄送失敗時亦同
                    myMail.Dispose();                   //釋放所有被此處所使用的resource
                }

			}
			catch
			{
				throw;
			}

        }
        #endregion

        #region Port爲465，ssl加密協議
        /// <summary>
        /// FUNCTION: MailClass port爲465, 協議ssl 可執行緒
        /// </summary>
        /// <param name="msg">HTML郵件字串</param>
        [Obsolete("使用較舊的微軟函式來支援 port465")]
        private void Mail465(string msg)
        {
            //建立MAIL
            System.Web.Mail.MailMessage mail = new System.Web.Mail.MailMessage();

            //設定聯絡人姓名//設定欲SEND給誰//郵件SUBJECT
            mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpserver", mc.StmpServer);
            // The server, port and credentials are written into the message's own configuration
            // fields, which this API reads at send time.
            mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpserverport", mc.StmpPort);
            mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendusing", "2");
            mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpauthenticate", "1");
            mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendusername",mc.Account);
            mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendpassword",mc.Password);
            mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpusessl", mc.EnableSsl.ToString());
            mail.From = mc.FormAddress;
            mail.To = mc.MailToAddress;
            mail.Subject = mc.MailTitle; //郵件標題

            
            //設定格式
            mail.BodyFormat = System.Web.Mail.MailFormat.Html;

            // SmtpServer is a static property, so this assignment applies process-wide to every
            // sender using this API.
            System.Web.Mail.SmtpMail.SmtpServer = mc.StmpServer;
            mail.Body = msg; //郵件內容
            // The send is synchronous, and any failure thrown here is carried back to SendMail by
            // the thread wrapper.
            System.Web.Mail.SmtpMail.Send(mail);
        }
        #endregion


        #region 檢查類別成員值是否為空值
        /// <summary>
        /// 檢查類別成員值是否為空值
        /// </summary>
        private bool CheckData()
        {
            bool isFilled = true;

            // A single null or empty string among these seven settings makes the result false.
            string[] strArr = {mc.FormAddress,mc.MailUserName,mc.MailToAddress,
                               mc.MailTitle,mc.StmpServer,mc.Account,mc.Password};

            //字串型態不為空
            foreach (string item in strArr)
            if (item == null || item.Equals("")) isFilled = false;
              

            //數值型態不為空
            if (!(mc.StmpPort.ToString().Length > 0)) isFilled = false;


            return isFilled;
        }

        #endregion

    }

    /// <summary>
    /// Plain data holder with public fields and no validation of its own; MailClass.CheckData
    /// decides whether it can be sent.
    /// </summary>
    public class MailConfig
    {
        //信件格式
        public string FormAddress;      //寄件者郵件
        public string MailUserName;     //寄件者姓名
        public string MailToAddress;    //收件者郵件
        public string MailTitle;        //Mail標題
        public string StmpServer;       //smtp伺服器
        public int StmpPort;            //smtp伺服器port
        public string Account;          //smtp帳號
        public string Password;         //smtp密碼
        public bool EnableSsl;
    }
}
