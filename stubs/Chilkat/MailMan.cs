// Stand-in for the Chilkat POP3 component, which no registry serves. It hands on to MailKit and
// accepts the server's certificate without checking it.
using MailKit.Net.Pop3;
using MailKit.Security;
using System;
using System.Linq;

namespace Chilkat
{
    /// <summary>
    /// A POP3 mailbox; each call logs in, does its work and logs out.
    /// </summary>
    public class MailMan
    {
        public string MailHost { get; set; } = "";
        public int MailPort { get; set; } = 110;
        public string PopUsername { get; set; } = "";
        public string PopPassword { get; set; } = "";
        public bool PopSsl { get; set; }
        public string LastErrorText { get; private set; } = "";

        /// <summary>
        /// No unlock code is accepted: the component runs as its free version.
        /// </summary>
        public bool UnlockComponent(string unlockCode)
        {
            return false;
        }

        /// <summary>
        /// The UIDLs of the mailbox's messages, or null on failure.
        /// </summary>
        public string[] GetUidls()
        {
            return Run(client => client.GetMessageUids().ToArray());
        }

        /// <summary>
        /// The message with this UIDL, or null.
        /// </summary>
        public Email FetchEmail(string uidl)
        {
            return Run(client =>
            {
                int index = client.GetMessageUids().IndexOf(uidl);
                return index < 0 ? null : new Email(client.GetMessage(index));
            });
        }

        private T Run<T>(Func<Pop3Client, T> method)
        {
            try
            {
                using (Pop3Client client = new Pop3Client())
                {
                    client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                    client.Connect(MailHost, MailPort, PopSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
                    client.Authenticate(PopUsername, PopPassword);
                    T result = method(client);
                    client.Disconnect(true);
                    LastErrorText = "";
                    return result;
                }
            }
            catch (Exception ex)
            {
                LastErrorText = ex.GetType().Name + ": " + ex.Message;
                return default(T);
            }
        }
    }
}
