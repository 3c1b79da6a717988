/// <summary>
/// Immutable positional records carrying request data and label layout settings, compared by value.
/// </summary>
internal record MoveReq(int Dir);
internal record RestoreReq(string Name, string Where);

internal record LabelCfg(string Mode, decimal W, decimal H, int Cols, decimal Gap,
    decimal Top, decimal Left,
    bool Store, bool Name, bool Variant, bool Ref, bool Price, bool Code)
{
    /// <summary>
    /// Shared preset with one column, where Ref is the only flag left off.
    /// </summary>
    public static readonly LabelCfg Default = new("rolo", 40, 25, 1, 2, 12.7m, 4.8m,
        true, true, true, false, true, true);
}
