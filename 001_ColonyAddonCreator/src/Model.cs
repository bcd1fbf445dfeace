namespace ColonyAddonCreator {
    /// <summary>
    /// Issue severity; Error is the default value, as it is zero.
    /// </summary>
    public enum IssueLevel { Error, Warning, Tip }

    /// <summary>
    /// Which network carries a resource between buildings.
    /// </summary>
    public enum Network { Cable, Wire }
}
