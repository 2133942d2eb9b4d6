namespace MELVILIX.BLCommand;

/// <summary>
/// EQ editor commands: which band parameter (or whole-EQ action) a CommandEQMessage carries.
/// </summary>
public enum EQBindFilterCommand
{
	EQBindFilterCmdButtonClick,
	EQBindFilterCmdFlatClick,
	EQBindFilterCmdDisableClick,
	EQBindFilterCmdFilterClick,
	EQBindFilterCmdFreqSet,
	EQBindFilterCmdQValueSet,
	EQBindFilterCmdSlopefilterClick,
	EQBindFilterCmdGainSet,
	EQBindFilterCmdFGValueSet,
	EQBindFilterCmdCopyClick,
	EQBindFilterCmdPasteClick
}
