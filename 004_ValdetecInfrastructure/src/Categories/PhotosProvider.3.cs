using System;
using Valdetec.Core.Categories;

namespace Valdetec.Infrastructure.Categories;

public sealed partial class PhotosProvider : IPhotosProvider, IAsyncDisposable
{
   private sealed partial record Schema
   {
      /// <summary>
      /// Every member is init-only, so a Schema cannot change once built; a different database
      /// version needs its own instance or a `with` copy.
      /// </summary>
      public string Favorite
      {
         get => favorite;
         init => favorite = value;
      }

      public string Hidden
      {
         get => hidden;
         init => hidden = value;
      }

      public string Trashed
      {
         get => trashed;
         init => trashed = value;
      }

      public string Duration
      {
         get => duration;
         init => duration = value;
      }

      public string Width
      {
         get => width;
         init => width = value;
      }

      public string Height
      {
         get => height;
         init => height = value;
      }

      public ResourceSchema Resources
      {
         get => resources;
         init => resources = value;
      }

      public string SavedType
      {
         get => savedType;
         init => savedType = value;
      }

      public bool RecordsOriginals
      {
         get => recordsOriginals;
         init => recordsOriginals = value;
      }

      public string KindSubtype
      {
         get => kindSubtype;
         init => kindSubtype = value;
      }

      public string Latitude
      {
         get => latitude;
         init => latitude = value;
      }

      public string Longitude
      {
         get => longitude;
         init => longitude = value;
      }

      /// <summary>
      /// Albums is the only nullable member here, so code reading it must allow for a schema that
      /// has no album description.
      /// </summary>
      public AlbumSchema? Albums
      {
         get => albums2;
         init => albums2 = value;
      }

      public FaceSchema Faces
      {
         get => faces2;
         init => faces2 = value;
      }
   }

   /// <summary>
   /// Keeps the resource table's name together with the columns read from it, so one value carries
   /// them all.
   /// </summary>
   private sealed record ResourceSchema(string Table, string AssetColumn, string PathColumn, string UtiColumn);

   private sealed record PairedResource(string RelativePath);
}
