/*
 * Holds the integrity checker that the mail monitor creates and starts after each pass over all
 * projects.
 */
namespace MqMailCheck
{
    class IncomingEmailIntegrityChecker
    {
        public void Start()
        {
        }
    }
}
