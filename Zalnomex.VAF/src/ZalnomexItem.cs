/*
 * Defines the records that StorageManager keeps in vault settings: hubs, users and groups share an
 * object type ID, an object ID and a Guid, and task errors record a task type name, a time and a
 * message.
 */
using System;
using System.Collections.Generic;

namespace Zalnomex.VAF
{
    public class ZalnomexItem
    {
        public long ObjectTypeID { get; set; }

        public long ObjectID { get; set; }

        public Guid ZalnomexID { get; set; }
    }

    public class Hub: ZalnomexItem
    {
        /// <summary>
        /// Membership is held as Guid lists, which stay null unless assigned.
        /// </summary>
        public List<Guid> HubUsers { get; set; }
        public List<Guid> HubAdminUsers { get; set; }
        public List<Guid> HubGroups { get; set; }
    }

    public class User: ZalnomexItem { 
        public string Email { get; set; }
        public bool IsInternal { get; set; }
    }
    public class Group: ZalnomexItem { 
        public List<Guid> MemberUsers { get; set; }
    }

    public class TaskError
    {
        public string TaskTypeName { get; set; }
        public DateTime Timestamp { get; set; }
        public string ErrorMessage { get; set; }
    }
}
