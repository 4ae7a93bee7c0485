using System;

namespace Zalnomex.VAF
{
    /// <summary>
    /// Describes the user properties that have been updated.
    /// </summary>
    [Flags]
    public enum UserUpdate
    {
        /// <summary>
        /// Nothing is updated 
        /// </summary>
        Nothing = 0,

        /// <summary>
        /// The email of the user has been updated.
        /// </summary>
        Email = 0x01,

        /// <summary>
        /// The first name of the user has been updated.
        /// </summary>
        FirstName = 0x02,

        /// <summary>
        /// The last name of the user has been updated.
        /// </summary>
        LastName = 0x04,

        /// <summary>
        /// The phone number of the user has been updated.
        /// </summary>
        Phone = 0x08,

        /// <summary>
        /// The Zalnomex rule of the user has been updated.
        /// </summary>
        Internal = 0x10,

        /// <summary>
        /// The Zalnomex activity state of the user has been updated.
        /// </summary>
        Activity = 0x20,

        /// <summary>
        /// The Zalnomex language of the user has been updated.
        /// </summary>
        Language = 0x40,
    }
}
