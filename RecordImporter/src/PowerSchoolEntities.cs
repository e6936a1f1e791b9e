/*
 * Json.NET targets for the PowerSchool replies, each nested as container → plural wrapper → list.
 * For example, a schools reply is read as schools.school[...]. The typed members are only those
 * the importer reads directly; every detail class inherits the untyped field store. When an object
 * is turned back into JSON (as DataTableConverter does), those stored fields reappear as ordinary
 * properties, so nested conversion can expose them as dotted columns.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
    /// <summary>
    /// An object of the web API; the fields that are not typed are kept so that a rule can map any.
    /// </summary>
    public class PowerSchoolEntity
    {
        /// <summary>
        /// On reading, JSON properties with no matching member land here. On writing, they are
        /// emitted again at the same level as the typed ones.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> OtherFields { get; set; }
    }

    public class PowerSchoolDistrictContainer
    {
        /// <summary>
        /// The district reply holds one object, not a list.
        /// </summary>
        public PowerSchoolDistrictDetail district { get; set; }
    }

    public class PowerSchoolDistrictDetail : PowerSchoolEntity
    {
        public string name { get; set; }
        public string uuid { get; set; }
    }

    public class PowerSchoolSchoolContainer
    {
        public PowerSchoolSchools schools { get; set; }
    }

    public class PowerSchoolSchools
    {
        /// <summary>
        /// Json.NET binds by name, so the JSON key inside "schools" must be "school".
        /// </summary>
        public List<PowerSchoolSchoolDetail> school { get; set; }
    }

    public class PowerSchoolSchoolDetail : PowerSchoolEntity
    {
        public string id { get; set; }
        public string name { get; set; }
        public PowerSchoolAddresses addresses { get; set; }
    }

    public class PowerSchoolAddresses : PowerSchoolEntity
    {
        public PowerSchoolAddress physical { get; set; }
    }

    public class PowerSchoolAddress : PowerSchoolEntity
    {
        public string city { get; set; }
    }

    public class PowerSchoolStaffContainer
    {
        public PowerSchoolStaffs staffs { get; set; }
    }

    public class PowerSchoolStaffs
    {
        public List<PowerSchoolStaffDetail> staff { get; set; }
    }

    /// <summary>
    /// No typed members are declared, so every staff field is held in OtherFields.
    /// </summary>
    public class PowerSchoolStaffDetail : PowerSchoolEntity
    {
    }

    public class PowerSchoolStudentContainer
    {
        public PowerSchoolStudents students { get; set; }
    }

    public class PowerSchoolStudents
    {
        public List<PowerSchoolStudentDetail> student { get; set; }
    }

    public class PowerSchoolStudentDetail : PowerSchoolEntity
    {
        /// <summary>
        /// Both nested objects also derive from PowerSchoolEntity, so their unlisted fields are
        /// kept too.
        /// </summary>
        public PowerSchoolSchoolEnrollment school_enrollment { get; set; }
        public PowerSchoolScheduleSetup schedule_setup { get; set; }
    }

    public class PowerSchoolSchoolEnrollment : PowerSchoolEntity
    {
        public string grade_level { get; set; }
    }

    public class PowerSchoolScheduleSetup : PowerSchoolEntity
    {
        public string home_room { get; set; }
    }
}
