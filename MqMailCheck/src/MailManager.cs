/*
 * Declares the MailManager type, which has no members.
 */
namespace MqMailCheck
{
    class MailManager
    {

    }
}
