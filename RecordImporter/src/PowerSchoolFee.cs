/*
 * Holds fee IDs, and CreateInPS returns 1 without using them.
 */
namespace RecordImporter
{
    class PowerSchoolFee
    {
        public int ID;
        public int SchoolID;
        public int StudentID;
        public int CreateInPS()
        {
            return 1;
        }

    }
}
