using System;

namespace Obririx.Net;

/// <summary>
/// The static half of the entity contract: the field descriptors, the
/// id and age accessors, and conversion of an entity to and from one
/// value slot per descriptor field. <see cref="HandCoded"/> schemas may
/// also implement the delta scan and the update and spawn writers
/// directly; the defaults throw—a declaring type opts in.
/// </summary>
public interface IEntitySchema<T> where T : unmanaged {
	/// <summary>
	/// Static abstract, so schemas are reached through a type parameter and not through an
	/// instance.
	/// </summary>
	static abstract EntityField[] Fields { get; }

	static abstract uint IdOf(in T entity);
	static abstract void SetId(ref T entity, uint id);
	static abstract byte AgeOf(in T entity);
	static abstract void SetAge(ref T entity, byte age);

	/// <summary>
	/// Write the entity's fields into <paramref name="values"/>—one slot
	/// per descriptor field. Set reads the same slots back.
	/// </summary>
	static abstract void Get(in T entity, Span<long> values);

	static abstract void Set(ref T entity, ReadOnlySpan<long> values);

	/// <summary>Whether the hand-coded members below are implemented.</summary>
	static virtual bool HandCoded => false;

	/// <summary>
	/// The per-tick delta scan: whether the entity changed against its
	/// baseline, and which groups changed.
	/// </summary>
	static virtual bool Changed(in T baseline, in T current, out uint groups)
		=> throw NotHandCoded();

	/// <summary>
	/// Exact byte size this entity's update writes for the changed
	/// <paramref name="groups"/>.
	/// </summary>
	static virtual int UpdateSize(in T baseline, in T current, uint groups)
		=> throw NotHandCoded();

	/// <summary>
	/// The changed groups' blocks; the caller wrote the header first.
	/// </summary>
	static virtual void WriteUpdate(ref WireWriter w, in T baseline, in T current, uint groups)
		=> throw NotHandCoded();

	/// <summary>Exact byte size <see cref="WriteSpawn"/> writes.</summary>
	static virtual int SpawnSize(in T current) => throw NotHandCoded();

	/// <summary>A spawn's content for the entity.</summary>
	static virtual void WriteSpawn(ref WireWriter w, in T current) => throw NotHandCoded();

	/// <summary>
	/// One exception serves every default and names HandCoded as the switch.
	/// </summary>
	private static NotSupportedException NotHandCoded()
		=> new("the schema is not hand-coded (HandCoded is false)");
}
