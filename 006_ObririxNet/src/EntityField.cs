namespace Obririx.Net;

/// <summary>
/// One scalar field of an entity: its name, coding, group and bit width,
/// plus optional delta coding, a quantization step and a presence
/// condition. Immutable; the modifiers return changed copies.
/// </summary>
public readonly record struct EntityField {
	/// <summary>
	/// The <see cref="Condition"/> value meaning the field has no presence
	/// condition; every field starts with it.
	/// </summary>
	public const int Identity = -1;

	private EntityField(string name, FieldCoding coding, int group, int bitCount) {
		Name = name;
		Coding = coding;
		Group = group;
		// BitCount is 0 for every coding but Bits.
		BitCount = bitCount;
		// Set here because default(EntityField) would carry Step 0 and Condition 0, which is a
		// condition on field 0 rather than none.
		Step = 1;
		Condition = Identity;
	}

	/// <summary>Name the field is exposed under.</summary>
	public string Name { get; }
	public FieldCoding Coding { get; }
	/// <summary>The group the field is written with.</summary>
	public int Group { get; }
	public int BitCount { get; }
	/// <summary>
	/// Init-only, so the modifiers below can change these through with.
	/// </summary>
	public bool Delta { get; init; }
	public int Step { get; init; }
	public int Condition { get; init; }
	public long ConditionMask { get; init; }

	public static EntityField U8(string name, int group) => new(name, FieldCoding.U8, group, 0);
	public static EntityField U16(string name, int group) => new(name, FieldCoding.U16, group, 0);
	public static EntityField U32(string name, int group) => new(name, FieldCoding.U32, group, 0);
	public static EntityField I8(string name, int group) => new(name, FieldCoding.I8, group, 0);
	public static EntityField I16(string name, int group) => new(name, FieldCoding.I16, group, 0);
	public static EntityField I32(string name, int group) => new(name, FieldCoding.I32, group, 0);

	/// <summary>Variable-length unsigned coding.</summary>
	public static EntityField VarU(string name, int group) => new(name, FieldCoding.VarU, group, 0);

	/// <summary>Variable-length signed coding.</summary>
	public static EntityField VarS(string name, int group) => new(name, FieldCoding.VarS, group, 0);

	/// <summary>Packed into <paramref name="bits"/> bits.</summary>
	public static EntityField Bits(string name, int group, int bits) => new(name, FieldCoding.Bits, group, bits);

	/// <summary>Encode against the baseline.</summary>
	public EntityField AsDelta() => this with { Delta = true };

	/// <summary>Quantize the value by <paramref name="step"/> before coding.</summary>
	public EntityField Quantized(int step) => this with { Step = step };

	/// <summary>Only write when (state[<paramref name="field"/>] &amp; mask) != 0.</summary>
	public EntityField When(int field, long mask)
		=> this with { Condition = field, ConditionMask = mask };
}
