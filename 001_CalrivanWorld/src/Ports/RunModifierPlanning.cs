namespace Calrivan.World.Ports;

/// <summary>
/// The run modifiers' fixed numbers. <see cref="PerMille"/> is 100%.
/// </summary>
public static class RunModifierRules
{
    public const int PatchPulseTicks = 10;
    public const int MaxPatches = 32;
    /// <summary>
    /// This cap equals PerMille, so a value at the cap is 100%.
    /// </summary>
    public const int MaxCapPerMille = 1000;
    /// <summary>
    /// For example, 250 per mille is 25%.
    /// </summary>
    public const int PerMille = 1000;
}

/// <summary>
/// What a level carries all its run's players through: flat numbers summed over the patches in
/// the set, and the effects those patches grant. A set holds at most
/// <see cref="RunModifierRules.MaxPatches"/> patches.
/// </summary>
public struct RunModifierSet
{
    /// <summary>What a run's fighters hit with on top of what they carry.</summary>
    public int DamageBonus;

    /// <summary>The flat bonus each fighter's health grows by.</summary>
    public int HealthBonus;

    /// <summary>The incoming damage a run's party keeps, per mille.</summary>
    public int DamageScale;

    public byte Count;
    /// <summary>
    /// All six slots always exist, however many are in use.
    /// </summary>
    public RunEffects Effects;

    /// <summary>What the passive blocks in use lend <paramref name="effect"/>; 0 when none does.</summary>
    public readonly int PassiveValue(TalentEffect effect)
    {
        int value = 0;
        for (int i = 0; i < Count; i++)
            if (Effects[i].Block == ModifierBlock.Passive && Effects[i].Passive == effect) value += Effects[i].Value;
        return value;
    }
}
