/*
 * Command-line entry point that reads the sender, server, credentials and recipients from fixed
 * argument positions, decodes the password, and sends the same message to each recipient through
 * MailClass. It prints MailMSG:OK only when every send returned without throwing. It prints
 * MailMSG:Failure once any send, conversion or decoding throws.
 */
using System;
using System.Text;
using System.Security.Cryptography;


 
namespace MailTo
{
    class Program
    {
        static void Main(string[] args)
        {
            string msg = ""; //Mail內容
            
            //組合Mail內容
            for (int i = 9; i < args.Length; i++)
            {
                // Words from args[9] onward are joined with a leading space, so "Hello" "World"
                // give " Hello World"; with no such words msg stays empty and nothing is sent.
                msg = msg + " " + args[i];
            }

            string name = args[0].Replace("_", " ");    //寄件者姓名，底線改為空格
            string mailTitle = args[8].Replace("_", " "); //信件標題，底線改為空格
            // A trailing ";" gives an empty last entry, which SendMail skips silently.
            string[] toman = args[7].Split(';');         //收件者Mail
          
            
            try
            {
                //若有多位收件者
                for (int i = 0; i < toman.Length; i++)
                {
                    //宣告MailConfig
                    MailTest01.MailConfig mc = new MailTest01.MailConfig()
                    {
                        FormAddress = args[1],    //寄件者Mail
                        MailUserName = name,       //寄件者
                        MailTitle = mailTitle,   //郵件標題
                        StmpServer = args[3],     //SMTP伺服器
                        StmpPort = Convert.ToInt16(args[4]), //SMTP伺服器port
                        Account = args[1],     //SMTP帳號
                        Password = DeCode(args[2]),   //SMTP密碼
                        EnableSsl = Boolean.Parse(args[5])  //是否啟用SSL
                    };
                    // Each recipient gets its own config and MailClass, so a throw for one
                    // recipient stops the loop after earlier recipients were sent.
                    mc.MailToAddress = toman[i].Trim();
                    //宣告Mail類別
                    MailTest01.MailClass mailobj = new MailTest01.MailClass(mc);


                    //送出
                    mailobj.SendMail(msg);
                }
                Console.WriteLine("MailMSG:OK");
            }
            catch
            {
                Console.WriteLine("MailMSG:Failure");
            }
            

        }

        #region 解密密碼
        /// <summary>
        /// 解密密碼
        /// </summary>
        public static string DeCode(String DeString)
        {

            // This uses a fixed key and IV, and DES here uses CBC mode with PKCS7 padding, so the
            // input must be Base64 ciphertext made the same way.
            byte[] rgbKey = new byte[] { 123, 123, 123, 123, 123, 123, 123, 123 };
            byte[] rgbIV = new byte[] { 123, 123, 123, 123, 123, 123, 123, 123 };

            byte[] byEnc = Convert.FromBase64String(DeString);

            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();

            ICryptoTransform ct = cryptoProvider.CreateDecryptor(rgbKey, rgbIV);
            // Bad padding throws CryptographicException and invalid Base64 throws FormatException
            // earlier; both reach the catch in Main.
            byte[] buffer = ct.TransformFinalBlock(byEnc, 0, byEnc.Length);

            return Encoding.UTF8.GetString(buffer);


        }
        #endregion



    }


}
