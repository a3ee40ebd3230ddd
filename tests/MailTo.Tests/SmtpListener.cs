using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MailTo.Tests
{
    /// <summary>
    /// 測試用的小型 SMTP 伺服器：記錄每封信的收件者、內容及所給的密碼
    /// </summary>
    public class SmtpListener : IDisposable
    {
        public class Mail
        {
            public string Recipient, Data, Password;
        }

        public readonly List<Mail> Mails = new List<Mail>();
        public readonly int Port;
        private readonly TcpListener listener;

        public SmtpListener(int port)
        {
            Port = port;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 找一個空閒的 port；MailTo 以 Int16 讀取 port，故在 32768 以下
        /// </summary>
        public static int FreePort()
        {
            for (int port = 20000; ; port++)
            {
                try
                {
                    TcpListener probe = new TcpListener(IPAddress.Loopback, port);
                    probe.Start();
                    probe.Stop();
                    return port;
                }
                catch (SocketException) { }
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }          //Dispose 後停止
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                List<string> recipients = new List<string>();
                string password = null, line;
                writer.WriteLine("220 localhost");
                while ((line = reader.ReadLine()) != null)
                {
                    string[] words = line.Split(' ');
                    switch (words[0].ToUpperInvariant())
                    {
                        case "EHLO":
                            writer.WriteLine("250-localhost");
                            writer.WriteLine("250 AUTH LOGIN");
                            break;
                        case "AUTH":
                            //帳號可能隨 AUTH LOGIN 一起送出
                            if (words.Length < 3)
                            {
                                writer.WriteLine("334 VXNlcm5hbWU6");
                                reader.ReadLine();
                            }
                            writer.WriteLine("334 UGFzc3dvcmQ6");
                            password = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadLine()));
                            writer.WriteLine("235 OK");
                            break;
                        case "RCPT":
                            recipients.Add(line.Substring(line.IndexOf(':') + 1).Trim().Trim('<', '>'));
                            writer.WriteLine("250 OK");
                            break;
                        case "RSET":
                            recipients.Clear();
                            writer.WriteLine("250 OK");
                            break;
                        case "DATA":
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            StringBuilder data = new StringBuilder();
                            while ((line = reader.ReadLine()) != null && line != ".")
                                data.AppendLine(line);
                            lock (Mails)
                                foreach (string recipient in recipients)
                                    Mails.Add(new Mail { Recipient = recipient, Data = data.ToString(), Password = password });
                            recipients.Clear();
                            writer.WriteLine("250 OK");
                            break;
                        case "QUIT":
                            writer.WriteLine("221 Bye");
                            return;
                        default:    //HELO、MAIL
                            writer.WriteLine("250 OK");
                            break;
                    }
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
