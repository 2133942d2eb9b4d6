namespace TNetManager
{
    /// <summary>
    /// Refreshes the main window posts to the EQ editors through WndMessager.
    /// </summary>
    public enum MainEventCmd
    {
        EQUpdateUICommand,
        SaveEQStateCommand,
        EQUpdateGroupCommand,
        EQUpdateBandCommand
    }
}
