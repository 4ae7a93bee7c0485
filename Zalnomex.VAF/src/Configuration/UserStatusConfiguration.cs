/*
 * Selects the value list used for user status and the four items in it that stand for not-defined,
 * waiting, enabled and disabled users. The class-level MFValueList attribute points at
 * UserStatusList, so the item pickers draw from whichever list is chosen there.
 * HubUserConfiguration makes this section required once its ActivityStatus property is set.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions.Configuration;
using System.Runtime.Serialization;

namespace Zalnomex.VAF.Configuration
{
	/// <summary>
	/// Using nameof keeps RefMember in step with the property name if UserStatusList is renamed.
	/// </summary>
	[DataContract]
	[MFValueList(RefMember = nameof(UserStatusList))]
	public class UserStatusConfiguration
	{
		/// <summary>
		/// Names the list from which the four status items below are picked.
		/// </summary>
		[MFValueList]
		[JsonConfEditor(

			Label = "User Status List",

			HelpTextResourceId = @"HelpText_UserStatusList"
		)]
		[DataMember]
		public MFIdentifier UserStatusList { get; set; }

		/// <summary>
		/// None of the four status items may be left empty.
		/// </summary>
		[DataMember]
		[MFValueListItem( AllowEmpty = false, Validate = false )]
		[JsonConfEditor(

			Label = "Not Defined Status",

			HelpTextResourceId = @"HelpText_UserStatusNotDefined"
		)]

		public MFIdentifier UserNotDefinedStatus { get; set; }


		[DataMember]
		[MFValueListItem( AllowEmpty = false, Validate = false )]
		[JsonConfEditor(

			Label = "Waiting Status",

			HelpTextResourceId = @"HelpText_UserStatusWaiting"
		)]

		public MFIdentifier UserWaitingStatus { get; set; }


		[DataMember]
		[MFValueListItem( AllowEmpty = false, Validate = false )]
		[JsonConfEditor(

			Label = "Enabled Status",

			HelpTextResourceId = @"HelpText_UserStatusEnabled"
		)]

		public MFIdentifier UserEnabledStatus { get; set; }

		[DataMember]
		[MFValueListItem( AllowEmpty = false, Validate = false )]
		[JsonConfEditor(

			Label = "Disabled Status",

			HelpTextResourceId = @"HelpText_UserStatusDisabled"
		)]

		public MFIdentifier UserDisabledStatus { get; set; }
	}
}
