namespace BELROLIA.RootboundWitch;

/// <summary>Staffs with an embedded icon (Icons/&lt;id&gt;.png).</summary>
internal enum RootboundStaffIcon
{
    /// <summary>
    /// Member names serve as icon ids, so renaming one changes which icon file is used.
    /// </summary>
    RootboundCrook,
    FrostedRoot,
    MycelialCrook,
    TearboundTrollstav,
    DraconicCrook
}
