/*
 * A minimal SMTP server on the loopback address that records the recipient address, the raw
 * message text and the AUTH LOGIN password for each recipient of each message. The constructor
 * binds the port and starts a background thread that serves connections one at a time. Serve reads
 * command lines and appends to the public Mails list, which tests read after MailTo exits. Dispose
 * stops the listener, which ends the accept loop.
 */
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
        private readonly TcpListener listener;

        public SmtpListener(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            //逐一處理連線，Dispose 後停止
            new Thread(() =>
            {
                try
                {
                    // AcceptTcpClient throws once Dispose stops the listener, and the empty catch
                    // turns that into the end of the thread.
                    while (true)
                        using (TcpClient client = listener.AcceptTcpClient())
                            Serve(client.GetStream());
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 找一個空閒的 port；MailTo 以 Int16 讀取 port，故在 32768 以下
        /// </summary>
        public static int FreePort()
        {
            // A port already in use makes Start in the constructor throw SocketException, so the
            // loop moves on to the next port. A port that binds is released again at once by
            // Dispose.
            for (int port = 20000; ; port++)
            {
                try
                {
                    new SmtpListener(port).Dispose();
                    return port;
                }
                catch (SocketException) { }
            }
        }

        private void Serve(NetworkStream stream)
        {
            StreamReader reader = new StreamReader(stream);
            StreamWriter writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
            List<string> recipients = new List<string>();
            string password = null, line;
            writer.WriteLine("220 localhost");
            while ((line = reader.ReadLine()) != null)
            {
                switch (line.Split(' ')[0].ToUpperInvariant())
                {
                    case "EHLO":
                        // The continue skips the generic 250 OK at the bottom of the loop, because
                        // these replies are already complete.
                        writer.WriteLine("250-localhost\r\n250 AUTH LOGIN");
                        continue;
                    case "AUTH":
                        writer.WriteLine("334 VXNlcm5hbWU6");
                        // The username line is read and discarded. Only the decoded password is
                        // kept, and it is attached to every later message on this connection.
                        reader.ReadLine();
                        writer.WriteLine("334 UGFzc3dvcmQ6");
                        password = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadLine()));
                        writer.WriteLine("235 OK");
                        continue;
                    case "QUIT":
                        writer.WriteLine("221 Bye");
                        return;
                    case "RCPT":
                        recipients.Add(line.Substring(line.IndexOf(':') + 1).Trim(' ', '<', '>'));
                        break;
                    case "RSET":
                        recipients.Clear();
                        break;
                    case "DATA":
                        writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        StringBuilder data = new StringBuilder();
                        while ((line = reader.ReadLine()) != ".")
                            data.AppendLine(line);
                        // One Mail is added per collected recipient, all sharing the same text.
                        // Clearing the list afterwards lets a later message on the same connection
                        // start with no recipients.
                        foreach (string recipient in recipients)
                            Mails.Add(new Mail { Recipient = recipient, Data = data.ToString(), Password = password });
                        recipients.Clear();
                        break;
                }
                // Any command not handled above falls through to this reply, including ones this
                // server otherwise ignores.
                writer.WriteLine("250 OK");    //HELO、MAIL、RCPT、RSET、DATA
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
