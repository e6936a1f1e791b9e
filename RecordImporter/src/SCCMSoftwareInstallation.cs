/*
 * Declares SCCMSoftwareInstallation, an empty class with only a parameterless constructor.
 */
namespace RecordImporter
{
    public class SCCMSoftwareInstallation
    {
        public SCCMSoftwareInstallation()
        {
        }
    }
}
