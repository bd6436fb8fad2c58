using System.Collections.Generic;

namespace Valdetec.Core.TypedStream;

// One value read from a typed stream. The constructor is private, so the nested
// records below are the only shapes a value can take.
public abstract record TypedStreamValue
{
	/// <summary>
	/// Nested types can reach this private constructor and no type declared elsewhere can, so code
	/// matching on these shapes never meets another kind.
	/// </summary>
	private TypedStreamValue() { }

	// An archived object: its class and the members written for it.
	public sealed record Archived(
		TypedStreamClass Class,
		IReadOnlyList<TypedStreamMember> Members) : TypedStreamValue;

	// A run of members that belongs to no class.
	public sealed record Loose(IReadOnlyList<TypedStreamMember> Members) : TypedStreamValue;

	// A value that names a class.
	public sealed record ClassValue(TypedStreamClass Class) : TypedStreamValue;

	// One shared instance, since the shape has nothing of its own to hold.
	public sealed record Pending : TypedStreamValue
	{
		/// <summary>
		/// Two Pending values compare equal anyway, since record equality has no members to
		/// compare. Sharing one instance just avoids allocating more.
		/// </summary>
		public static readonly Pending Instance = new();
	}

	// A run of field types.
	internal sealed record TypeRun(IReadOnlyList<TypedStreamFieldType> Types) : TypedStreamValue;
}
