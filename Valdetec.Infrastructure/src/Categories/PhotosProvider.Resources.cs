/*
 * Declares two private immutable records within the partial provider: one naming a table and three
 * columns, one holding a relative path.
 */
using System;
using Valdetec.Core.Categories;

namespace Valdetec.Infrastructure.Categories;

public sealed partial class PhotosProvider : IPhotosProvider, IAsyncDisposable
{
   /// <summary>
   /// Groups one table name with three column names; as a record it compares by value, not
   /// reference.
   /// </summary>
   private sealed record ResourceSchema(string Table, string AssetColumn, string PathColumn, string UtiColumn);

   /// <summary>
   /// Wraps a single relative path string.
   /// </summary>
   private sealed record PairedResource(string RelativePath);
}
