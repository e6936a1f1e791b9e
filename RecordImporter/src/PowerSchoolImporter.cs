/*
 * Pulls a district, its schools, their staff and their students with enroll status A from the
 * PowerSchool web services into the users project, all through one user import rule. Import reads
 * the district and adds it as an organization, then imports district-office staff. It then walks
 * the school list 100 per page, adding each school's locations before importing its staff and
 * students. Each staff or student page is deserialized from JSON into a DataTable, adjusted by
 * PowerSchoolDataConverter using defaults set on the shared rule definition, and imported.
 * Failures are logged, not thrown.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using RecordImporter.Entities.PowerSchool;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace RecordImporter
{
    class PowerSchoolImporter
    {
        MqCensusSessionCore _session;
        UserImportRule _importRule;
        /// <summary>
        /// Bearer token that GetHttpClient puts on every request.
        /// </summary>
        string _authToken = "";
        /// <summary>
        /// Running totals across all schools. Each is added to at the end of each ImportStudents or
        /// ImportStaff call that completes its paging, and logged once by Import.
        /// </summary>
        int _totalStudents;
        int _totalStaff;

        public PowerSchoolImporter(UserImportRule importRule, MqCensusSessionCore session, string authToken)
        {
            _session = session;
            _importRule = importRule;
            _authToken = authToken;
        }
        /// <summary>
        /// One RecordImporterManager is initialized here and passed to every staff and student
        /// call, and each of those calls finalizes it. The rule's totals therefore keep growing
        /// across the district and all schools, while its last-run data is recorded after each
        /// call. A failure outside those calls, such as a non-success school page, is logged and
        /// ends the import.
        /// </summary>
        public async Task Import()
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.Import: Getting schools, students and staff");
                HttpClient client = GetHttpClient();

                VNProject usersProject = _session.Projects.GetUsersProject();
                RecordImporterManager recordImporterManager = new RecordImporterManager(usersProject, _importRule.ImpRuleDefinition);
                recordImporterManager.InitializeImport();

                PowerSchoolDistrictDetail districtContainerDetail = null;

                // Get the district that is returned when not querying for a district
                PowerSchoolDistrictContainer districtContainer = null;
                string strDistrictQuery = $"ws/v1/district?";
                MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strDistrictQuery);
                // A failed district request is not treated as an error. The district stays null,
                // no organization is added, and no Organization_Name default is set for any
                // record.
                HttpResponseMessage districtResponse = await client.GetAsync(strDistrictQuery).ConfigureAwait(false);
                if (districtResponse.IsSuccessStatusCode)
                {
                    string districtString = await districtResponse.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString);
                    districtContainer = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
                    if (districtContainer != null)
                    {
                        districtContainerDetail = districtContainer.district;
                    }
                }
                AddDistrict(districtContainerDetail);
                // A null school makes ImportStaff query school ID 0, labelled district office,
                // before any school is read.
                await ImportStaff(null, recordImporterManager, districtContainerDetail);

                int intCurrentPage = 0;
                bool boolMoreSchoolRecords = true;
                while (boolMoreSchoolRecords)
                {
                    // The increment inside the string runs before the request, so the requests ask
                    // for page 1, then 2, and so on.
                    string strQuery = $"ws/v1/district/school?pagesize=100&page={intCurrentPage += 1}";
                    MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);

                    HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string schoolsString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString);

                        PowerSchoolSchoolContainer schoolContainer = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                        // A body that deserializes to null skips to the next page number rather
                        // than ending the loop.
                        if (schoolContainer == null)
                        {
                            continue;
                        }

                        // The loop's only normal exit is a page whose school list is null; an
                        // empty list just leads to the next page request.
                        if (schoolContainer.schools.school == null)
                        {
                            boolMoreSchoolRecords = false;
                            break;
                        }

                        MqEventLog.LogInformation($"PowerSchoolImporter.Import got{schoolContainer.schools.school.Count}schools");
                        foreach (PowerSchoolSchoolDetail school in schoolContainer.schools.school)
                        {
                            AddLocation(school);
                            await ImportStaff(school, recordImporterManager, districtContainerDetail);
                            await ImportStudents(school, recordImporterManager, districtContainerDetail);
                        }
                    }
                    else
                    {
                        // A non-success status ends the whole import through the catch below,
                        // leaving schools from earlier pages already imported.
                        throw new Exception(response.StatusCode.ToString());
                    }
                }

                MqEventLog.LogInformation($"PowerSchool Importer - Total students found={_totalStudents} and staff={_totalStaff}");

                client = null;
                recordImporterManager = null;
                districtContainerDetail = null;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Creates an organization for the district, named after it and storing its uuid as
        /// external ID. The existence check compares names only. Returns true only for a non-null
        /// district with no same-named organization whose Create returns a positive value. Import
        /// ignores the result.
        /// </summary>
        bool AddDistrict(PowerSchoolDistrictDetail district)
        {
            bool addedDistrict = false;
            try
            {
                if (district != null)
                {
                    OrganizationCollection organizationCollection = new OrganizationCollection(_session);
                    if (!organizationCollection.Exists(district.name))
                    {
                        OrganizationAccount organizationAccount = new OrganizationAccount();
                        organizationAccount.ExternalID = district.uuid;
                        organizationAccount.Name = district.name;
                        if (organizationCollection.Create(organizationAccount) > 0)
                        {
                            addedDistrict = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return addedDistrict;
        }
        /// <summary>
        /// For a school with a physical address, adds three nested locations: the default country,
        /// the city under it, and the school as a building under that city. Each child names its
        /// parents. Without a physical address nothing is added and false is returned. True means
        /// all three Add calls finished without an exception.
        /// </summary>
        bool AddLocation(PowerSchoolSchoolDetail school)
        {
            bool result = false;
            try
            {
                if (school.addresses != null && school.addresses.physical != null)
                {
                    string country = DefaultCountry();

                    VNLocation vnLocationCountry = new VNLocation(_session)
                    {
                        ShortName = country,
                        Level = VNLocation.LevelEnum.Country
                    };
                    vnLocationCountry.Add();

                    VNLocation vnLocationCity = new VNLocation(_session)
                    {
                        ShortName = school.addresses.physical.city,
                        Level = VNLocation.LevelEnum.City,
                        Country = country
                    };
                    vnLocationCity.Add();

                    VNLocation vnLocationSchool = new VNLocation(_session)
                    {
                        ShortName = school.name,
                        Level = VNLocation.LevelEnum.BuildingSchool,
                        Country = country,
                        City = school.addresses.physical.city
                    };
                    vnLocationSchool.Add();

                    result = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }
        /// <summary>
        /// Adds a floor and a room under a school building. ImportStudents passes the student's
        /// grade level as floor and home room as room. For example, grade "5" with home room "12"
        /// becomes floor "5" and room "12" under floor "5" of that school. Both strings and a
        /// physical address are needed; otherwise nothing is added and false is returned. Runs once
        /// per student, so classmates repeat the same pair.
        /// </summary>
        bool AddLocation(PowerSchoolSchoolDetail school, string floor, string room)
        {
            bool result = false;
            try
            {
                if (string.IsNullOrEmpty(room) == false &&
                    school.addresses != null &&
                    school.addresses.physical != null &&
                    string.IsNullOrEmpty(floor) == false)
                {
                    string country = DefaultCountry();

                    VNLocation vnLocationSchoolFloor = new VNLocation(_session)
                    {
                        ShortName = floor,
                        Level = VNLocation.LevelEnum.Floor,
                        Country = country,
                        City = school.addresses.physical.city,
                        Building_School = school.name
                    };
                    vnLocationSchoolFloor.Add();
                    if (string.IsNullOrEmpty(room) == false)
                    {
                        VNLocation vnLocationSchoolRoom = new VNLocation(_session)
                        {
                            ShortName = room,
                            Level = VNLocation.LevelEnum.Room,
                            Country = country,
                            City = school.addresses.physical.city,
                            Building_School = school.name,
                            Floor = floor
                        };
                        vnLocationSchoolRoom.Add();
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }
        /// <summary>
        /// Country used for every location this class adds and for GetSchoolFullName, so the
        /// country part of names matches throughout.
        /// </summary>
        public static string DefaultCountry()
        {
            return "USA";
        }

        /// <summary>
        /// Query returned from PowerSchool UI Tools for the web Services 
        ///     q=school_enrollment.enroll_status==A
        ///     &pagesize=100
        ///     &page=1
        ///     &expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch
        /// MANY (not all) interesting fields for data mapping
        ///     field-key(DTS-field-key)
        ///     ---------------------
        ///     name.give_last_name(Profile, Last Name)
        ///     name.give_first_name(Profile, First)
        ///     name.middle_name(Profile, Middle)
        ///     person_id(CENMISID)
        ///     demographics.gender(Profile, PS Gender)
        ///     demographics.ethnic_code(Profile, EthnicCode)
        ///     sis_numbers.state_province_id(Profile, State Id Number)
        ///     birth_date(Profile, DateofBirth)
        ///     calculated_fields.grade_level_for_this_year_only(Profile, CurrentGrade)
        ///     school_enrollment.enroll_status_code(Profile, Enroll Status)
        ///     school_enrollment.school_id(Person Affiliation, LoginId - append id of school from PowerSchool)
        ///     addresses.physical.structured_street_address.street_unit
        ///                                                 .house_number(Profile, HomeStreet)
        ///     addresses.physical.structured_street_address.street_name  
        ///                                                 .street_pre_directional(Profile, HomeStreet) 
        ///     addresses.physical.structured_street_address.city(Profile, HomeCity)
        ///     addresses.physical.structured_street_address.postal_code(Profile, HomePostalCode)
        ///     addresses.physical.structured_street_address.state_province(Profile, HomeState)
        ///     phones.home_phone.raw_phone_number(Profile, Phone1)
        ///     phones.mobile_phone.raw_phone_number(Profile, Phone2)
        ///     phones.preferred_phone.raw_phone_number(Profile, Phone3)
        ///     emails.personal_email.email_address(Profile, Email)
        ///     contact.guardians.associationAssoc.GuardianPerson.name.first_name(Contact, FirstName)
        ///     contact.guardians.associationAssoc.GuardianPerson.name.last_name(Contact, LastName)
        ///     contact.guardians.associationAssoc.GuardianPerson.emails.personal_email.email_address(Contact, Email)
        ///     contact.guardians.associationAssoc.GuardianPerson.street_address.physical.structured_street_address.street_unit
        ///                                                                                           .house_number(Contact, Street)
        ///     fees.lunch_form.DateApplied(Profile, MealLunchApplied) Example 2017-09-07
        ///     fees.lunch_form.Eligibility(Profile, MealLunchStatus)
        /// </summary>
        async Task ImportStudents(PowerSchoolSchoolDetail school, RecordImporterManager recordImporterManager, PowerSchoolDistrictDetail district)
        {
            // Student and staff pages share one import rule definition, so its default values are
            // rewritten before each page is imported, and each page adds to TotalProcessed.
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents: Getting Students");

                HttpClient client = GetHttpClient();

                // Students counted for this school only; added to _totalStudents once paging ends.
                int studentCount = 0;
                int intCurrentPage = 0;
                bool boolMoreRecords = true;
                while (boolMoreRecords)
                {
                    // Asks for 100 students per page, with the enroll status filter and
                    // expansions. The page number is incremented before each request, starting at
                    // 1.
                    string strQuery = $"ws/v1/school/{school.id}/student?q=school_enrollment.enroll_status==A&pagesize=100&page={intCurrentPage += 1}&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";
                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);

                    HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string studentString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString);

                        PowerSchoolStudentContainer studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
                        // A body that deserializes to null is skipped, and the loop asks for the
                        // next page.
                        if (studentContainer != null)
                        {
                            List<PowerSchoolStudentDetail> students = studentContainer.students.student;
                            // A null student list ends paging: continue re-checks the loop
                            // condition, which is now false.
                            if (students == null)
                            {
                                boolMoreRecords = false;
                                continue;
                            }

                            MqEventLog.LogInformation($"PowerSchoolImporter.ImportStudents got{students.Count}students");
                            foreach (PowerSchoolStudentDetail studentDetail in students)
                            {
                                // A student without schedule_setup gets a null room, so no
                                // location is added for them. A student without school_enrollment
                                // throws here, ending this school's student import through the
                                // catch.
                                AddLocation(school, studentDetail.school_enrollment.grade_level, studentDetail.schedule_setup?.home_room);
                            }

                            // Counted before conversion and import, so records that later fail to
                            // import are still included in TotalProcessed.
                            _importRule.ImpRuleDefinition.TotalProcessed += students.Count;

                            DataTableConverter dataTableConverter = new DataTableConverter(true);
                            DataTable studentDataTable = dataTableConverter.Convert(students);
                            if (district != null)
                            {
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization_Name, district.name);
                            }
                            // Category default is the Student enum member's numeric value as a
                            // string. Staff calls set another category on the same definition, so
                            // it is set again on every page.
                            _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Student).ToString());

                            PowerSchoolDataConverter psc = new PowerSchoolDataConverter();
                            // The school is passed to the converter here, whereas staff pages pass
                            // null.
                            psc.ConvertAll(studentDataTable, _session, _importRule.ImpRuleDefinition, school);

                            _importRule.Import(studentDataTable);

                            studentCount += students.Count;
                        }
                    }
                    else
                    {
                        throw new Exception(response.StatusCode.ToString());
                    }
                }
                // Reached only when paging ends normally. An exception skips FinalizeImport and
                // this school's total, but because the catch is here, Import still goes on to the
                // next school.
                recordImporterManager.FinalizeImport();
                _totalStudents += studentCount;
                MqEventLog.LogInformation($"PowerSchoolImporter.ImportStudents found { studentCount } students at {school.name}");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Imports staff page by page for one school, or for the district office (school ID "0")
        /// when school is null. It follows the same page flow as ImportStudents: count, convert to
        /// a DataTable, set defaults, run PowerSchoolDataConverter, import. At the end it finalizes
        /// the shared manager and adds to _totalStaff.
        /// </summary>
        async Task ImportStaff(PowerSchoolSchoolDetail school, RecordImporterManager recordImporterManager, PowerSchoolDistrictDetail district)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff: Getting Staff");

                HttpClient client = GetHttpClient();

                int staffCount = 0;
                int intCurrentPage = 0;
                bool boolMoreRecords = true;
                string schoolID = "0";
                string schoolName = "district office";
                if (school != null)
                {
                    schoolID = school.id;
                    schoolName = school.name;
                }
                while (boolMoreRecords)
                {
                    // Same paging as students, 100 per page starting at page 1, with no enrollment
                    // filter and a staff-specific expansion list.
                    string strQuery = $"ws/v1/school/{schoolID}/staff?pagesize=100&page={intCurrentPage += 1}&expansions=addresses,emails,phones,school_affiliations";
                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff strQuery=" + strQuery);

                    HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        string staffString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff staffString=" + staffString);

                        PowerSchoolStaffContainer staffContainer = JsonConvert.DeserializeObject<PowerSchoolStaffContainer>(staffString);
                        if (staffContainer != null)
                        {
                            List<PowerSchoolStaffDetail> staffs = staffContainer.staffs.staff;
                            if (staffs == null)
                            {
                                boolMoreRecords = false;
                                continue;
                            }

                            MqEventLog.LogInformation($"PowerSchoolImporter.ImportStaff got{staffs.Count}staffs");

                            // Counted before import, adding to the total that student pages also
                            // increase.
                            _importRule.ImpRuleDefinition.TotalProcessed += staffs.Count;

                            DataTableConverter dataTableConverter = new DataTableConverter(true);
                            DataTable staffDataTable = dataTableConverter.Convert(staffs);
                            if (district != null)
                            {
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization_Name, district.name);
                            }
                            // Only school staff get a Location default, the building's full name
                            // from GetSchoolFullName; this method sets none for district-office
                            // pages.
                            if (school != null)
                            {
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Location, GetSchoolFullName(school, _session));
                            }
                            // Every staff record gets the Employee_NonInstructional category as
                            // its default.
                            _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Employee_NonInstructional).ToString());

                            PowerSchoolDataConverter psc = new PowerSchoolDataConverter();
                            // No school is passed for staff, even when importing a school's staff.
                            psc.ConvertAll(staffDataTable, _session, _importRule.ImpRuleDefinition, null);

                            _importRule.Import(staffDataTable);

                            staffCount += staffs.Count;
                        }
                    }
                    else
                    {
                        // Thrown and caught below. Paging for this school ends without
                        // FinalizeImport or a staff total, and Import carries on with the next
                        // step.
                        throw new Exception(response.StatusCode.ToString());
                    }
                }
                recordImporterManager.FinalizeImport();
                _totalStaff += staffCount;
                MqEventLog.LogInformation($"PowerSchoolImporter.ImportStaff found { staffCount } staff at {schoolName}");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Builds a new client on each call, with the rule's ServiceURL as base address so the
        /// relative ws/v1 paths resolve against it. JSON is the only accepted type. The
        /// Authorization header is Bearer followed by the token, added without header validation.
        /// </summary>
        HttpClient GetHttpClient()
        {
            HttpClient client = new HttpClient();
            client.BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL);

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Bearer {0}", _authToken));
            return client;
        }
        /// <summary>
        /// Builds the full name of the school location without adding it; a school without a
        /// physical address gets an empty city. A null school gives an empty string.
        /// </summary>
        public static string GetSchoolFullName(PowerSchoolSchoolDetail school, MqCensusSessionCore session)
        {
            string locationFullName = "";
            if (school != null)
            {
                 // Sets the same level, country, name and city that AddLocation gives the school
                 // building, but the object is only used to compute GetFullName and is never
                 // added.
                 locationFullName = new VNLocation(session, 0)
                 {
                     ShortName = school.name,
                     Level = VNLocation.LevelEnum.BuildingSchool,
                     Country = DefaultCountry(),
                     City = school.addresses?.physical?.city
                 }.GetFullName(VNLocation.LevelEnum.BuildingSchool);
            }

            return locationFullName;
        }
    }
}
