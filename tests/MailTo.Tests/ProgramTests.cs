/*
 * End-to-end tests that run MailTo.exe under mono with fixed sender, server and subject arguments.
 * Each test then checks the one-line status MailTo prints and, when an SmtpListener is bound to
 * the chosen loopback port, the mails that listener captured.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MailTo.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// 以 mono 執行 MailTo.exe，回傳其輸出
        /// </summary>
        private static string Run(int port, string recipients, params string[] words)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MailTo.exe");
            // The nine fixed arguments come first and any message words follow them; a call with
            // no words exercises the no-message path.
            string[] args = new[] { "Alice_Chen", "alice@example.com", "L9IvcFQsEfU=", "127.0.0.1", port.ToString(), "false", "-", recipients, "Hello_World" }
                .Concat(words).ToArray();
            // Each argument is wrapped in double quotes so that mono receives it as one argument.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + string.Join("\" \"", args) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before waiting, so a full output pipe cannot stall the
                // child while the test waits for it to exit.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000), "MailTo did not end");
                return output.Trim();
            }
        }

        [Fact]
        public void SendsOneMailToEachRecipient()
        {
            int port = SmtpListener.FreePort();
            using (SmtpListener smtp = new SmtpListener(port))
            {
                // The blank entry between the semicolons must produce no mail: exactly two
                // recipients are expected.
                Assert.Equal("MailMSG:OK", Run(port, "bob@example.com; ;carol@example.com", "<b>Hi</b>", "there"));

                Assert.Equal(new[] { "bob@example.com", "carol@example.com" }, smtp.Mails.Select(m => m.Recipient).OrderBy(r => r));
                Assert.All(smtp.Mails, m =>
                {
                    // The underscores given in the name and subject arguments are expected to
                    // arrive as spaces.
                    Assert.Contains("\"Alice Chen\" <alice@example.com>", m.Data);
                    Assert.Contains("Subject: Hello World", m.Data);
                    Assert.Equal("secret", m.Password);
                });
            }
        }

        [Fact]
        public void PrintsFailureWhenNoServerAnswers()
        {
            Assert.Equal("MailMSG:Failure", Run(SmtpListener.FreePort(), "bob@example.com", "hi"));
            // Port 465 is also tried with nothing listening, so that port must report Failure too.
            Assert.Equal("MailMSG:Failure", Run(465, "bob@example.com", "hi"));
        }

        [Fact]
        public void SendsNothingWithoutMessage()
        {
            int port = SmtpListener.FreePort();
            using (SmtpListener smtp = new SmtpListener(port))
            {
                Assert.Equal("MailMSG:OK", Run(port, "bob@example.com"));
                Assert.Empty(smtp.Mails);
            }
        }

        [Fact]
        public void Port465SendsOneMailToEachRecipient()
        {
            using (SmtpListener smtp = new SmtpListener(465))
            {
                Assert.Equal("MailMSG:OK", Run(465, "bob@example.com;carol@example.com;dave@example.com", "hi"));

                Assert.Equal(new[] { "bob@example.com", "carol@example.com", "dave@example.com" }, smtp.Mails.Select(m => m.Recipient).OrderBy(r => r));
            }
        }
    }
}
