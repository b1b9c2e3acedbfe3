/*
 * LiteDB-stored job record keyed by PctCoopId. It links the file, job ids, owner, organisation,
 * cost and payment flags. Status is stored as an integer under the field name Status, while the
 * enum view, the display text and Notification are computed or transient and are not stored.
 */
using LiteDB;
using System;
using System.Collections.Generic;

namespace MyJdApi.Desktop.Structures
{
	[BsonField(nameof(Job))]
	public class Job
	{
		[BsonId]
		public string PctCoopId
		{
			get;
			set;
		}        
        
		public string Filename
		{
			get;
			set;
		}

		public List<string> PctJobIds
		{
			get;
			set;
		}
        
		public List<AdaptGuid> AdaptGuids
		{
			get;
			set;
		}
		
		public string JdFileLink
		{
			get;
			set;
		}

		public string JdUsername
        {
            get;
            set;
        }
        
        public string OrgId
        {
            get;
            set;
        }

        /// <summary>
        /// Stored as a plain int, so values with no JobStatus member survive a round trip.
        /// </summary>
        [BsonField("Status")]
        public int StatusAsInt
        {
            get;
            set;
        }

        /// <summary>
        /// Casts to and from StatusAsInt, so setting Status changes the stored value.
        /// </summary>
        [BsonIgnore]
        public JobStatus Status
        {
            get => (JobStatus)StatusAsInt;
            set => StatusAsInt = (int)value;
        }

        [BsonIgnore]
        public string StatusAsString
        {
            get
            {
                // Created is shown as Processing. A value with no case, such as 4, falls through
                // to the default text.
                switch (this.Status)
                {
                    case JobStatus.Created:
                        return "Processing";
                    case JobStatus.Completed:
                        return "Completed";
                    case JobStatus.NoData:
                        return "No Content";
                    case JobStatus.Downloaded:
                        return "Downloaded";
                    case JobStatus.Deleted:
                        return "Deleted";
                    case JobStatus.Failed:
                        return "Failed";
                    default:
                        return "Unkown";
                }
            }
        }

        /// <summary>
        /// Not persisted, so it is empty again after the job is reloaded.
        /// </summary>
        [BsonIgnore]
        public string Notification
        {
            get;
            set;
        }
        
        /// <summary>
        /// Nullable, so an unset cost can be told apart from zero.
        /// </summary>
        public double? Cost
        {
            get;
            set;
        }

        public bool IsPaid
        {
            get;
            set;
        }
		
        public bool IsUploaded
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to the local time at construction.
        /// </summary>
        public DateTime Created { get; set; } = DateTime.Now;
    }
}
