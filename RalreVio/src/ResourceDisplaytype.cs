namespace RalreVio
{
    /// <summary>
    /// Values are sequential codes, not bit flags, so members should not be combined with |. Zero
    /// is Generic, so default(ResourceDisplaytype) is a named member.
    /// </summary>
    public enum ResourceDisplaytype
    {
        Generic = 0x00000000, //Generic.
        Domain = 0x00000001, //Domain containing servers and provided by the network.
        Server = 0x00000002, //Server resource, which typically has a corresponding container resource.
        Share = 0x00000003, //Share-point resource, which is a local device redirected to a shared resource.
        File = 0x00000004, //The display type for this resource is File.
        Group = 0x00000005, //A group of objects such as Workgroup, Domain, Server, Share, Directory.
        Network = 0x00000006, //Network. The display type for this resource is network.
        Root = 0x00000007, //Root. The display type for this resource is Root.
        Shareadmin = 0x00000008, //Administrative share, which is a hidden share and does not appear in browse lists.
        Directory = 0x00000009, //Directory.
        Tree = 0x0000000a, //Tree.
        Ndscontainer = 0x0000000b,  //The display type for this resource is NDS container.
    }
}
