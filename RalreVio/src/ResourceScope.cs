namespace RalreVio
{
    /// <summary>
    /// Values start at 1 with no zero member, so default(ResourceScope) is 0 and matches none of
    /// these names. They are codes, not combinable flags.
    /// </summary>
    public enum ResourceScope
    {
        Connected = 0x00000001, // |  Enumerate only currently connected resources.
        GlobalNetwork = 0x00000002, // |  Enumerate all resources on the network.
        Remembered = 0x00000003, // |  Enumerate remembered (persistent) connections. NOTE: this scope is not valid on Win95
        Recent = 0x00000004, // |  Enumerate recently-used connections. NOTE: not valid on Win95
        Context = 0x00000005, // |  Enumerate resources in the network neighborhood of the user.
    }
}
