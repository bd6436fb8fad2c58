/*
 * Builds the People list from a Photos SQLite library over one connection, in three reads: live
 * assets, person rows, then detected faces. A face is kept only when its asset is live and its
 * person id, after MergedInto, maps to a person row marked human. Each kept face adds its asset to
 * that person's group and may become the person's best face. The best faces' assets are then
 * loaded in one batch, and each group becomes a PhotoPerson, sorted for display.
 */
using System.Globalization;
using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// The People view of a local Photos library: faces detected in the library, grouped by person.
/// </summary>
public sealed partial class PhotosProvider : IPhotosProvider, ICategoryProvider, IAsyncDisposable
{
    private async Task<IReadOnlyList<PhotoPerson>> LoadPeopleAsync(Schema schema, FaceSchema faces, CancellationToken cancellationToken)
    {
        await using var connection = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var interruptScope = SqliteInterrupt.Attach(connection, cancellationToken);

        // Live assets first: neither trashed nor hidden, each with its kind.
        var personHidden = new Dictionary<long, bool>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = string.Create(CultureInfo.InvariantCulture, $"SELECT Z_PK, {schema.Kind} FROM {schema.Table} WHERE ZFILENAME IS NOT NULL AND {schema.Trashed} = 0 AND {schema.Hidden} = 0");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                personHidden[reader.GetInt64(0)] = !reader.IsDBNull(1) && reader.GetInt64(1) == 1;
            }
        }

        var people = new Dictionary<long, PersonRow>();
        await using (var command = connection.CreateCommand())
        {
            // When the schema lacks an optional column, NULL is selected in its place. This keeps
            // ordinals 1 to 5 fixed, and the reads below then take their null branch.
            command.CommandText = string.Create(CultureInfo.InvariantCulture, $"""
                                   SELECT Z_PK, {faces.FullName ?? "NULL"}, {faces.DisplayName ?? "NULL"},
                                          {(faces.KeyFace ? "ZKEYFACE" : "NULL")},
                                          {(faces.MergeTarget ? "ZMERGETARGETPERSON" : "NULL")},
                                          {(faces.PersonDetectionType ? "ZDETECTIONTYPE" : "NULL")}
                                   FROM ZPERSON
                                   """);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var id = reader.GetInt64(0);
                // The name comes from column 1 when Text yields a value there, otherwise from
                // column 2. A NULL detection type counts as human, the same as 1.
                people[id] = new PersonRow(id, Text(reader, 1) ?? Text(reader, 2), reader.IsDBNull(3) ? null : reader.GetInt64(3), reader.IsDBNull(4) ? null : reader.GetInt64(4), reader.IsDBNull(5) || reader.GetInt64(5) == 1);
            }
        }

        var faceGroups = new Dictionary<long, FaceGroup>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = string.Create(CultureInfo.InvariantCulture, $"""
                                   SELECT f.Z_PK, f.{faces.PersonColumn}, f.{faces.AssetColumn},
                                          {(faces.HasBox ? "f.ZCENTERX, f.ZCENTERY, f.ZSIZE" : "NULL, NULL, NULL")}
                                   FROM ZDETECTEDFACE f
                                   WHERE f.{faces.PersonColumn} IS NOT NULL AND f.{faces.AssetColumn} IS NOT NULL{FaceConditions(faces)}
                                   """);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var asset = reader.GetInt64(2);
                // A face is credited to the id that MergedInto returns for its person column, not
                // to the raw value, and that id must be present in people.
                if (!personHidden.TryGetValue(asset, out var inCollection) || !people.TryGetValue(MergedInto(people, reader.GetInt64(1)), out var face) || !face.IsHuman)
                {
                    // A face on a removed or hidden picture, or of someone who is not human, is skipped.
                    continue;
                }

                // Assets gets one entry per face, so an asset holding two faces of the same person
                // appears twice. The photo count later applies Distinct to cover this.
                if (!faceGroups.TryGetValue(face.Id, out var group)) faceGroups[face.Id] = group = new FaceGroup();
                group.Assets.Add(asset);
                // Assets whose kind flag is true still count toward the person but never supply
                // the best face. The same holds for faces missing any box value.
                if (!inCollection && !reader.IsDBNull(3) && !reader.IsDBNull(4) && !reader.IsDBNull(5))
                {
                    var span = reader.GetInt64(0);
                    var x = reader.GetDouble(3);
                    var y = reader.GetDouble(4);
                    var size = reader.GetDouble(5);
                    var key = face.KeyFace is { } accepted && accepted == span;
                    // A key face beats a non-key face. Otherwise the larger size wins, then the
                    // lower face Z_PK. Example: if the best is a non-key face of size 0.3, a key
                    // face of size 0.1 replaces it. Between two non-key faces of size 0.2 with
                    // Z_PK 5 and 9, face 5 is kept.
                    if (PhotoFaces.IsUsable(x, y, size) && (group.Best is not { } best || (key && !best.Key) || (key == best.Key && (size > best.Size || (size == best.Size && span < best.Span))))) group.Best = (span, asset, x, y, size, key);
                }
            }
        }

        // Groups with no usable best face add nothing here, and an asset that is the best for
        // several people is read only once.
        var photos = await ReadAssetsAsync(faceGroups.Values.Select(group => group.Best is { } best ? best.Asset : (long?)null).OfType<long>().Distinct().ToArray(), connection, schema, cancellationToken).ConfigureAwait(false);

        var result = new List<PhotoPerson>();
        // Order is by distinct photo count descending, then named people before unnamed ones, then
        // name ignoring case in the current culture, then id as the final tie-break.
        result.AddRange(faceGroups.Select(entry => Person(entry.Key, people[entry.Key].Name, entry.Value.Best, entry.Value.Assets.Distinct().Count(), photos)).OrderByDescending(static person => person.PhotoCount).ThenBy(static person => person.Name is null).ThenBy(static person => person.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(static person => person.Id));
        return new ReadOnlyListView<PhotoPerson>(result);
    }
}
