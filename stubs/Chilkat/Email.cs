// Stand-in for the Chilkat e-mail object, which no registry serves; it reads a MimeKit message.
using MimeKit;
using System;
using System.IO;
using System.Linq;

namespace Chilkat
{
    /// <summary>
    /// One message, or only its headers.
    /// </summary>
    public class Email
    {
        private MimeMessage _message;

        public Email(MimeMessage message)
        {
            _message = message;
        }

        /// <summary>
        /// Whether the last GetDt found a Date header.
        /// </summary>
        public bool LastMethodSuccess { get; private set; }

        /// <summary>
        /// The Date header in UTC.
        /// </summary>
        public DateTime EmailDate
        {
            get { return _message.Date.UtcDateTime; }
        }

        public CkDateTime GetDt()
        {
            LastMethodSuccess = _message.Headers.Contains(HeaderId.Date);
            return new CkDateTime(_message.Date);
        }

        public string From
        {
            get { return _message.From.ToString(); }
        }

        public string Subject
        {
            get { return _message.Subject ?? ""; }
        }

        public int NumTo
        {
            get { return _message.To.Mailboxes.Count(); }
        }

        public string GetToAddr(int index)
        {
            return _message.To.Mailboxes.ElementAt(index).Address;
        }

        public bool HasHtmlBody()
        {
            return _message.HtmlBody != null;
        }

        public string GetHtmlBody()
        {
            return _message.HtmlBody;
        }

        public string GetPlainTextBody()
        {
            return _message.TextBody ?? "";
        }

        public int NumAttachments
        {
            get { return _message.Attachments.Count(); }
        }

        public string GetAttachmentFilename(int index)
        {
            MimeEntity attachment = _message.Attachments.ElementAt(index);
            return Path.GetFileName(attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name ?? "attachment" + index);
        }

        /// <summary>
        /// A failure to create a file or decode a part throws out of this stub, which otherwise
        /// always returns true. Chilkat reports failure by returning false and setting
        /// LastErrorText. File.Create also overwrites an existing file of the same name.
        /// </summary>
        public bool SaveAllAttachments(string dirPath)
        {
            for (int i = 0; i < NumAttachments; i++)
            {
                using (FileStream stream = File.Create(Path.Combine(dirPath, GetAttachmentFilename(i))))
                {
                    MimeEntity attachment = _message.Attachments.ElementAt(i);
                    if (attachment is MimePart part)
                    {
                        part.Content.DecodeTo(stream);
                    }
                    else
                    {
                        ((MessagePart)attachment).Message.WriteTo(stream);
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// A date and time with its offset.
    /// </summary>
    public class CkDateTime
    {
        private DateTimeOffset _value;

        public CkDateTime(DateTimeOffset value)
        {
            _value = value;
        }

        public DateTime GetAsDateTime(bool bLocal)
        {
            return bLocal ? _value.LocalDateTime : _value.UtcDateTime;
        }
    }

    /// <summary>
    /// The message numbers a search found.
    /// </summary>
    public class MessageSet
    {
        private System.Collections.Generic.List<int> _ids;

        public MessageSet(System.Collections.Generic.List<int> ids)
        {
            _ids = ids;
        }

        public int Count
        {
            get { return _ids.Count; }
        }

        public int GetId(int index)
        {
            return _ids[index];
        }
    }
}
