namespace MELVILIX.BLCommand;

/// <summary>
/// One EQ band edit: which device or group, which band (0-based) and the new value.
/// </summary>
public class BindFilter
{
	public int nVirtualID { get; set; }
	public int nGroupID { get; set; }
	public int nPointIndex { get; set; }
	public object commandValue { get; set; }
	public bool bypass { get; set; }
	public int nBandType { get; set; }
	public int nSlope { get; set; }
	public double dQ { get; set; }
	public double dFreq { get; set; }
	public double dGain { get; set; }
}

/// <summary>
/// Test tone on or off for one device.
/// </summary>
public class TestSwitchParameter
{
	public int nVirtualID { get; set; }
	public bool bTest { get; set; }
}
