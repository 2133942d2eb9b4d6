/*
 * Turns a numeric device type into a model name, using a fixed table of six entries.
 */
namespace MELVILIX.BLService;

/// <summary>
/// 设备类型映射器
/// </summary>
public static class DeviceTypeMapper
{
	// 设备类型映射
	private static readonly Dictionary<ushort, string> DeviceTypeNames = new()
	{
		{ 0, "L208A" },
		{ 1, "L110A" },
		{ 2, "L112A" },
		{ 3, "L210A" },
		{ 4, "L118SA" },
		{ 5, "L218SA" }
	};

	/// <summary>
	/// 获取设备名称
	/// </summary>
	/// <param name="deviceType">设备类型ID</param>
	/// <returns>设备名称</returns>
	public static string GetDeviceName(ushort deviceType)
	{
		// An id outside the table, such as 9, yields "Unknown:9" instead of throwing.
		return DeviceTypeNames.TryGetValue(deviceType, out var name) ? name : $"Unknown:{deviceType}";
	}
}
