namespace Calrivan.World.Modules;

/// <summary>The monster's blow — what it was worth, and what it may do to the charge (never-paid).</summary>
/// <remarks>
/// <para>
/// <see cref="Dealt"/> is what the monster was actually worth aimed at the defender;
/// <see cref="Killed"/> is that the blow ended the witch; <see cref="Immune"/> is that
/// the aim was a target the blow chose around. The three together are the never-paid
/// adjustment's whole input, and it may only ever pay out while <c>!Killed &amp;&amp;
/// !Immune</c>.
/// </para>
/// </remarks>
internal readonly record struct MonsterBlow(int Dealt, bool Killed, bool Immune);
