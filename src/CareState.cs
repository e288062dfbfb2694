namespace RunWatch
{
    /// <summary>
    /// What a Care device answered to: nothing yet, the application (AP) query or the boot loader
    /// query.
    /// </summary>
    public enum CareState
    {
        NONE,
        AP,
        BOOTLOADER
    }
}
