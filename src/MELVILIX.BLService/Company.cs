namespace MELVILIX.BLCommand;

/// <summary>
/// The brand the program is built for: picks logos, titles and per-brand layout.
/// </summary>
public enum Company
{
	DY,
	SYLAZO,
	BRASAVAN,
	CYRITO,
	SYLALIA,
	PELLELIX,
	ZALROVEX,
	TALDEZA
}
