/*
 * Carries global mail settings: the most messages taken per IMAP run, 25 unless set otherwise, and
 * whether Tidy is used.
 */
namespace MqMailCheck
{
    class MailIntegrationParameters
    {
        public int BundleSize { get; set; } = 25;

        public bool UseTidyDLL { get; set; }
    }
}
