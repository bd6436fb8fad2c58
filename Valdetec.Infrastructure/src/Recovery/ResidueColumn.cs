using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Recovery;

/// <summary>One column of a live table, reduced to what a deleted row's bytes need.</summary>
/// <param name="Name">The column name.</param>
/// <param name="Affinity">Which kind of value the column refuses to store anything else as.</param>
/// <param name="IsRowIdAlias">Whether the column is the table's <c>INTEGER PRIMARY KEY</c>, which SQLite stores as the row's own key and whose record position therefore holds nothing.</param>
public sealed record ResidueColumn(string Name, ResidueAffinity Affinity, bool IsRowIdAlias);
