/*
 * Reads workouts from a SQLite health database and builds Workout objects, then attaches
 * statistics, timed events and at most one route series to each. Each stage first checks that its
 * tables exist: if a core table is missing the method returns an empty list, and if an optional
 * table is missing that stage is skipped. Events and routes find their workout by its data id.
 * Statistics find it through a map, built in the first query, from the primary activity's row id
 * to the workout id. Each linked route also gets a .gpx filename taken from the workout's start
 * time, made unique within this call.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace Valdetec.Infrastructure.Categories;

internal sealed partial class HealthExporter
{
    private async Task<List<Workout>> LoadWorkoutsAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        var workouts = new List<Workout>();
        // Both workouts and workout_activities are required; without either, the empty list is
        // returned.
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "workouts").ConfigureAwait(false)
            || !await SimpleCategoryDatabase
                .TableExistsAsync(connection, "workout_activities").ConfigureAwait(false))
            return workouts;

        var activityOwnerIds = new Dictionary<long, long>();
        using (var command = connection.CreateCommand())
        {
            // The inner join keeps only workouts that have a primary activity and a samples row.
            // The ORDER BY on start_date sets the order of the returned list.
            command.CommandText = """
                SELECT w.data_id, s.start_date, s.end_date, o.provenance, o.creation_date, w.total_distance,
                       a.ROWID, a.activity_type, a.duration
                FROM workouts w
                JOIN samples s ON s.data_id = w.data_id
                JOIN objects o ON o.data_id = w.data_id
                JOIN workout_activities a ON a.owner_id = w.data_id AND a.is_primary_activity = 1
                WHERE o.type IS NOT 2 AND s.start_date IS NOT NULL
                ORDER BY s.start_date
                """;
            var reader =
                await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerDisposable = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var start = reader.GetDouble(1);
                // A missing end collapses to the start. If the activity duration is also null, the
                // duration falls back to end minus start: start 100 with no end gives 0.
                var end = reader.IsDBNull(2) ? start : reader.GetDouble(2);
                var workout = new Workout(
                    reader.GetInt64(0),
                    start,
                    end,
                    reader.GetInt64(3),
                    reader.IsDBNull(4) ? null : reader.GetDouble(4),
                    reader.IsDBNull(7) ? 0 : reader.GetInt32(7),
                    reader.IsDBNull(8) ? end - start : reader.GetDouble(8),
                    reader.IsDBNull(5) ? null : reader.GetDouble(5),
                    new List<(int DataType, double Quantity, double? Minimum, double? Maximum)>(),
                    new List<(double Date, int Type, double Duration)>());
                workouts.Add(workout);
                // Statistics rows point at an activity row, not at the workout, so this map is the
                // only way to route them to their owner.
                activityOwnerIds[reader.GetInt64(6)] = workout.Id;
            }
        }

        // The lookup holds the same Workout instances as the list, so anything added through it
        // shows up in the returned workouts.
        var workoutsById = workouts.ToDictionary(workout => workout.Id);

        if (await SimpleCategoryDatabase.TableExistsAsync(connection, "workout_statistics").ConfigureAwait(false))
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT workout_activity_id, data_type, quantity, min, max FROM workout_statistics ORDER BY ROWID
                """;
            var reader =
                await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerDisposable = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Rows with a null quantity are dropped, and so are rows whose activity is not a
                // loaded primary activity.
                if (reader.IsDBNull(2)
                    || !activityOwnerIds.TryGetValue(reader.GetInt64(0), out var owner))
                    continue;
                workoutsById[owner].Statistics.Add((
                    reader.GetInt32(1),
                    reader.GetDouble(2),
                    reader.IsDBNull(3) ? null : reader.GetDouble(3),
                    reader.IsDBNull(4) ? null : reader.GetDouble(4)));
            }
        }

        if (await SimpleCategoryDatabase.TableExistsAsync(connection, "workout_events").ConfigureAwait(false))
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT owner_id, date, type, duration FROM workout_events ORDER BY date";
            var reader =
                await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerDisposable = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Events attach directly by workout id. Null dates are skipped, and a null type or
                // duration becomes 0. Events arrive in date order.
                if (reader.IsDBNull(1)
                    || !workoutsById.TryGetValue(reader.GetInt64(0), out var owner))
                    continue;
                owner.Events.Add((
                    reader.GetDouble(1),
                    reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                    reader.IsDBNull(3) ? 0 : reader.GetDouble(3)));
            }
        }

        // All three tables must exist before any route is linked.
        var hasLink = await SimpleCategoryDatabase.TableExistsAsync(connection, "data_series").ConfigureAwait(false)
            && await SimpleCategoryDatabase.TableExistsAsync(connection, "associations").ConfigureAwait(false)
            && await SimpleCategoryDatabase
                .TableExistsAsync(connection, "location_series_data").ConfigureAwait(false);
        if (hasLink)
        {
            // A case-insensitive set of filenames handed out during this call, shared across every
            // workout.
            var routeFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT a.destination_object_id, d.hfd_key, o.provenance, d.data_id, o.creation_date
                FROM data_series d
                JOIN associations a ON a.source_object_id = d.data_id
                JOIN objects o ON o.data_id = d.data_id
                WHERE d.count > 0 AND o.type IS NOT 2
                ORDER BY d.data_id
                """;
            var reader =
                await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerDisposable = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Rows come in data_id order, so the first qualifying series for a workout wins.
                // Once RouteFile is set, later series for that workout are ignored.
                if (!workoutsById.TryGetValue(reader.GetInt64(0), out var workout) || workout.RouteFile != null)
                    continue;
                workout.RouteSeries = reader.GetInt64(1);
                workout.RouteProvenance = reader.GetInt64(2);
                workout.RouteRecord = reader.GetInt64(3);
                workout.RouteCreated = reader.IsDBNull(4) ? null : reader.GetDouble(4);
                // Two sources logging at the same minute should not share a filename.
                var stem = "route_" + Local(workout.Start)
                    .ToString("yyyy-MM-dd_h.mmtt", CultureInfo.InvariantCulture).ToLowerInvariant();
                // The h.mmtt pattern lowercased yields a time like 7.05pm, so the stem only
                // separates workouts to the minute.
                var file = stem + ".gpx";
                // Add returns false when the name is taken. The first clash becomes stem_2.gpx,
                // the next stem_3.gpx, and so on until a free name is found.
                for (var n = 2; !routeFileNames.Add(file); n++)
                    file = string.Create(CultureInfo.InvariantCulture, $"{stem}_{n}.gpx");
                workout.RouteFile = file;
            }
        }

        // Workouts with no route keep RouteFile null.
        return workouts;
    }
}
