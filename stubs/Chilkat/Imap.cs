// Stand-in for the Chilkat IMAP component, which no registry serves. It hands on to MailKit and
// accepts the server's certificate without checking it.
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using System;
using System.Linq;

namespace Chilkat
{
    /// <summary>
    /// An IMAP session. Each method returns false, or null, on failure and keeps the error text.
    /// </summary>
    public class Imap
    {
        private ImapClient _client;
        private ImapFolder _folder;

        public bool KeepSessionLog { get; set; }
        public bool Ssl { get; set; }
        public int Port { get; set; } = 143;

        /// <summary>
        /// Seconds.
        /// </summary>
        public int ConnectTimeout { get; set; } = 30;

        /// <summary>
        /// Seconds.
        /// </summary>
        public int ReadTimeout { get; set; } = 30;
        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";

        /// <summary>
        /// The UID the selected mailbox gives its next message.
        /// </summary>
        public int UidNext
        {
            get { return (int)(_folder.UidNext?.Id ?? 0); }
        }

        /// <summary>
        /// No unlock code is accepted: the component runs as its free version.
        /// </summary>
        public bool UnlockComponent(string unlockCode)
        {
            LastMethodSuccess = false;
            return false;
        }

        public bool Connect(string hostname)
        {
            return Run(() =>
            {
                _client = new ImapClient { Timeout = ConnectTimeout * 1000 };
                _client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                _client.Connect(hostname, Port, Ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
                _client.Timeout = ReadTimeout * 1000;
                return true;
            });
        }

        public bool Login(string login, string password)
        {
            return Run(() =>
            {
                _client.Authenticate(login, password);
                return true;
            });
        }

        public bool SelectMailbox(string mailbox)
        {
            return Run(() =>
            {
                _folder = (ImapFolder)_client.GetFolder(mailbox);
                _folder.Open(FolderAccess.ReadOnly);
                return true;
            });
        }

        /// <summary>
        /// Sends the criteria to the server as given, in a UID SEARCH; the set holds UIDs.
        /// </summary>
        public MessageSet Search(string criteria, bool bUid)
        {
            return Run(() => new MessageSet(_folder.Search(criteria).UniqueIds.Select(u => (int)u.Id).ToList()));
        }

        public Email FetchSingleHeader(int id, bool bUid)
        {
            return Run(() => new Email(new MimeKit.MimeMessage(_folder.GetHeaders(new UniqueId((uint)id)).Cast<object>().ToArray())));
        }

        public Email FetchSingle(int id, bool bUid)
        {
            return Run(() => new Email(_folder.GetMessage(new UniqueId((uint)id))));
        }

        public bool Disconnect()
        {
            return Run(() =>
            {
                _client.Disconnect(true);
                return true;
            });
        }

        private T Run<T>(Func<T> method)
        {
            try
            {
                T result = method();
                LastMethodSuccess = true;
                LastErrorText = "";
                return result;
            }
            catch (Exception ex)
            {
                LastMethodSuccess = false;
                LastErrorText = ex.GetType().Name + ": " + ex.Message;
                return default(T);
            }
        }
    }
}
