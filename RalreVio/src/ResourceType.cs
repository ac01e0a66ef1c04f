namespace RalreVio
{
    /// <summary>
    /// Disk and Print are separate bits with Any as zero. Reserved is 8, leaving 4 unused.
    /// </summary>
    public enum ResourceType
    {
        Any = 0x00000000, // Scope encompasses both disk and print resources.
        Disk = 0x00000001, // Disk resources.
        Print = 0x00000002, // Print resources.
        Reserved = 0x00000008, // Reserved (must be combined with the resourceTypeDisk flag)

    }
}
