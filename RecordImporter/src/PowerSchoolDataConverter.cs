/*
 * Rewrites PowerSchool record values in place so the mapped columns hold what the user import
 * expects. The rule's default Category picks a prefix for external IDs: "s" for Student and "t"
 * for Employee_NonInstructional. When a school is given, the location column gets the ID of the
 * matching VNLocation. The homeroom teacher column gets the name of a teacher account found by
 * last name at the school's location. In every row the Category column turns a staff type code
 * into a user category. An exception is logged and the remaining rows are left as they were.
 */
using System;
using System.Linq;
using System.Data;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;
using RecordImporter.Entities.PowerSchool;


namespace RecordImporter
{
    class PowerSchoolDataConverter
    {
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, PowerSchoolSchoolDetail school)
        {
            try
            {
                // Category is only read when the rule has a default Category value, and only to
                // choose the external ID prefix.
                UserAccount.CategoryEnum category;

                // The prefix stays empty for any other category, and an empty prefix turns off
                // external ID rewriting.
                var strPreFixExternalID = "";
                if (rule != null)
                {
                    DefaultValueField tempCategory = rule.DefaultValues.Find(x => x.FieldID == UserAccount.DtsFields.Category.ID);
                    if (tempCategory != null)
                    {
                        // A default value that is not numeric makes Int32.Parse throw, so the
                        // catch below runs and no row is converted.
                        category = (UserAccount.CategoryEnum)Int32.Parse(tempCategory.DefaultValue);

                        if(category == UserAccount.CategoryEnum.Student)
                        {
                            strPreFixExternalID = "s";
                        }
                        else if (category == UserAccount.CategoryEnum.Employee_NonInstructional)
                        {
                            strPreFixExternalID = "t";
                        }
                    }
                }
                
                if (records != null)
                {
                    // Location names are resolved against the locations of the users project
                    // through this collection, which is shared by every row.
                    VNLocationCollection coll = new VNLocationCollection(session, session.Projects.GetUsersProject());
                    MappedField extIDField = null;
                    // The external ID mapping is looked up only when a prefix exists, and a
                    // non-empty prefix means rule was not null.
                    if (strPreFixExternalID != "")
                    {
                        extIDField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID.ID).FirstOrDefault();
                    }

                    MappedField locationField;
                    MappedField homeroomTeacherField;
                    MappedField staffTypeField;
                    foreach (DataRow record in records.Rows)
                    {
                        if (extIDField != null)
                        {
                            var strID = MqCenUtils.IfNull(record[extIDField.ExternalFieldName]);
                            // Empty IDs stay empty, so a blank ID never becomes a bare "s" or "t".
                            if (strID != "")
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, external ID value = " + strID, MqEventLog.EventLogLevel.Verbose);
                                // For example, a student ID of "12345" with prefix "s" is stored
                                // as "s12345".
                                record[extIDField.ExternalFieldName] = strPreFixExternalID + strID;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll After convert, external ID value = " + strPreFixExternalID + strID, MqEventLog.EventLogLevel.Verbose);
                            }
                        }
                        if (school != null)
                        {
                            locationField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                            if (locationField != null)
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, loc value = " + MqCenUtils.IfNull(record[locationField.ExternalFieldName]), MqEventLog.EventLogLevel.Verbose);
                                var strLocFullName = GetLocationFullName(record, session, school);
                                if (strLocFullName != "")
                                {
                                    VNLocation loc = coll.FirstWithAnyKey(strLocFullName);
                                    if (loc != null)
                                    {
                                        strLocFullName = loc.ID.ToString();
                                    }
                                }
                                // If no location matches, the column keeps the built full name
                                // rather than an ID, and an empty name clears the column.
                                record[locationField.ExternalFieldName] = strLocFullName;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, loc value = " + MqCenUtils.IfNull( record[locationField.ExternalFieldName]), MqEventLog.EventLogLevel.Verbose);
                            }
                            homeroomTeacherField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Homeroom_Teacher.ID).FirstOrDefault();
                            if (homeroomTeacherField != null)
                            {
                                var strTeacherLastName = MqCenUtils.IfNull(record[homeroomTeacherField.ExternalFieldName]);
                                if (strTeacherLastName != "")
                                {
                                    string strTeacherSearchField = "";
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, teacher value = " + strTeacherLastName, MqEventLog.EventLogLevel.Verbose);
                                    // The school's own location is resolved by full name to give
                                    // the location ID that LookupTeacher matches teachers against.
                                    string strSchoolFullName = PowerSchoolImporter.GetSchoolFullName(school, session);
                                    if (strSchoolFullName != "")
                                    {
                                        VNLocation schoolLoc = coll.FirstWithAnyKey(strSchoolFullName);
                                        if (schoolLoc != null)
                                        {
                                            strTeacherSearchField = LookupTeacher(strTeacherLastName, session, schoolLoc.ID);
                                        }
                                    }
                                    // The column is overwritten even when the lookup fails, so an
                                    // unresolved last name becomes "" and is not kept.
                                    record[homeroomTeacherField.ExternalFieldName] = strTeacherSearchField;
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, teacher value = " + MqCenUtils.IfNull(record[homeroomTeacherField.ExternalFieldName]), MqEventLog.EventLogLevel.Verbose);
                                }
                            }

                        }

                        staffTypeField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Category.ID).FirstOrDefault();
                        // The column check lets records without a staff type column pass through
                        // unchanged.
                        if (staffTypeField != null && VNDataRow.ColumnExists(record, staffTypeField.ExternalFieldName) == true)
                        {
                            string strStaffType = VNDataRow.Get(record, staffTypeField.ExternalFieldName);
                            if (strStaffType != "")
                            {
                                // Employee_NonInstructional is the default, so every non-empty
                                // code except Teacher ends up in this category. For example, "1"
                                // becomes the Teacher category value, while "0", "2", "3" and "4"
                                // become Employee_NonInstructional.
                                string strCategory = ((int)UserAccount.CategoryEnum.Employee_NonInstructional).ToString();
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, staff type value = " + strStaffType, MqEventLog.EventLogLevel.Verbose);
                                // The raw value is compared as text with the enum's integer value,
                                // so "1" matches but " 1" or "01" does not.
                                if (strStaffType == ((int)PSStaffType.Teacher).ToString())
                                {
                                    strCategory = ((int)UserAccount.CategoryEnum.Teacher).ToString();
                                }
                                record[staffTypeField.ExternalFieldName] = strCategory;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, staff type value = " + MqCenUtils.IfNull(record[staffTypeField.ExternalFieldName]), MqEventLog.EventLogLevel.Verbose);

                            }
                        }


                    }

                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// These values are the staff type codes as they appear in the source data. Only Teacher is
        /// checked by name.
        /// </summary>
        enum PSStaffType
        {
            NotAssigned = 0,
            Teacher = 1,
            Staff = 2,
            LunchStaff = 3,
            Substitute = 4
        }

        /// <summary>
        /// Builds a temporary room-level VNLocation from the record's home room and grade columns,
        /// with the grade stored as Floor. It adds the default country, the school's physical city
        /// (null if the address is missing) and the school name. The location then formats its own
        /// full name. The result is the key used to find an existing location.
        /// </summary>
        private string GetLocationFullName(DataRow studentRec, MqCensusSessionCore session, PowerSchoolSchoolDetail school)
        {
            string strFullLocName = "";

            if (studentRec != null)
            {

                VNLocation tempLoc = new VNLocation(session);
                string strRoom = VNDataRow.Get(studentRec, "schedule_setup.home_room");
                string strGrade = VNDataRow.Get(studentRec, "school_enrollment.grade_level");

                tempLoc.ShortName = strRoom;
                tempLoc.Level = VNLocation.LevelEnum.Room;
                tempLoc.Country = PowerSchoolImporter.DefaultCountry();
                tempLoc.City = school.addresses?.physical?.city;
                tempLoc.Building_School = school.name;
                tempLoc.Floor = strGrade;

                strFullLocName = tempLoc.GetFullName(VNLocation.LevelEnum.Room);
            }

            return strFullLocName;
        }

        /// <summary>
        /// Returns the Name of the first account whose last name, Teacher category and location ID
        /// all match, or "" if none does. When two teachers at a school share a last name,
        /// whichever FindFirst returns wins.
        /// </summary>
        private string LookupTeacher(string teacherLastName, MqCensusSessionCore session, int schoolLocation)
        {
            string strTeacher = "";

            if (teacherLastName != "")
            {
                UserAccountCollection userColl = new UserAccountCollection(session);
                UserAccount tempAcct = userColl.FindFirst(UserAccount.DtsFields.Last_Name.Name, teacherLastName,
                    UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.Teacher,
                    UserAccount.DtsFields.Location.Name, schoolLocation);
                if (tempAcct != null)
                {
                    strTeacher = tempAcct.Name;
                }
            }

            return strTeacher;
        }

    }
}
