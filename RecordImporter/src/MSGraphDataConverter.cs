using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Rewrites mapped columns of directory members before import.
    /// </summary>
    class MSGraphDataConverter
    {
        /// <summary>
        /// Turns the mapped Location column's location name into the location's ID; a name that
        /// matches no location stays as it came.
        /// </summary>
        public void ConvertAll(DataTable records, MqCensusSessionCore session, GraphServiceClient client, ImportRule rule)
        {
            try
            {
                MappedField locationField = rule.MappedFields.FirstOrDefault(f => f.FieldID == UserAccount.DtsFields.Location.ID);
                if (locationField == null || !records.Columns.Contains(locationField.ExternalFieldName))
                {
                    return;
                }
                VNLocationCollection coll = new VNLocationCollection(session, session.Projects.GetUsersProject());
                foreach (DataRow record in records.Rows)
                {
                    VNLocation loc = coll.FirstWithAnyKey(MqCenUtils.IfNull(record[locationField.ExternalFieldName]));
                    if (loc != null)
                    {
                        record[locationField.ExternalFieldName] = loc.ID.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
