namespace MELVILIX.BLCommand;

/// <summary>
/// What a device tile or the EQ editor asks the main window to send to one device.
/// </summary>
public enum DeviceCommand
{
	DEVICEMUTEON,
	DEVICEMUTEOFF,
	DEVICESOLOON,
	DEVICESOLOOFF,
	DEVICEPOLARITYON,
	DEVICEPOLARITYOFF,
	DEVICEMODEON,
	DEVICEMODEOFF,
	DEVICEAACON,
	DEVICEAACOFF,
	DEVICESETGAIN,
	DEVICEHP,
	DEVICELP,
	DEVICEFLASH,
	DEVICECHANGEID,
	eTestSwitch
}
