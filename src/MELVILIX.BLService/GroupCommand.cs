namespace MELVILIX.BLCommand;

/// <summary>
/// What a group panel asks the main window to send to every device of the group.
/// </summary>
public enum GroupCommand
{
	GROUP_MUTE,
	GROUP_NORMAL,
	GROUP_SOLO,
	GROUP_NORMAL_SOLO,
	GROUP_GAIN,
	GROUP_INVERT_PHASE,
	GROUP_NORMAL_PHASE,
	GROUP_HPF_AP,
	GROUP_HPF_SCHOOL,
	GROUP_AAC_ON,
	GROUP_AAC_OFF
}
