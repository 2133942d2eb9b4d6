namespace MELVILIX.BLCommand;

/// <summary>
/// Messenger message from a device view model: the command and its value (usually the virtual ID).
/// </summary>
public class CommandDeviceMessage
{
	public DeviceCommand Command { get; }
	public object Value { get; }

	public CommandDeviceMessage(DeviceCommand command, object value)
	{
		Command = command;
		Value = value;
	}
}

/// <summary>
/// Messenger message from a group view model: the command and the group ID (int or string).
/// </summary>
public class CommandGroupMessage
{
	public GroupCommand Command { get; }
	public object Value { get; }

	public CommandGroupMessage(GroupCommand command, object value)
	{
		Command = command;
		Value = value;
	}
}

/// <summary>
/// Messenger message from the EQ editor: the command and its parameter (a BindFilter, or a
/// virtual ID for copy and paste).
/// </summary>
public class CommandEQMessage
{
	public EQBindFilterCommand EQBindFilterCommand { get; }
	public object Parameter { get; }

	public CommandEQMessage(EQBindFilterCommand command, object parameter)
	{
		EQBindFilterCommand = command;
		Parameter = parameter;
	}
}
