namespace Valdetec.Infrastructure.Categories
{
    using Valdetec.Core.Categories;
    using System.IO;

    /// <summary>Represents the KnownDatabase type.</summary>
    /// <param name="Category">The category value.</param>
    /// <param name="Domain">The domain part of the iOS backup path identity.</param>
    /// <param name="RelativePath">The relative backup path.</param>
    /// <param name="Description">The human-readable description text.</param>
    public sealed record KnownDatabase(CategoryId Category, string Domain, string RelativePath, string Description)
    {
        /// <summary>Gets the file name value.</summary>
        /// <returns>The string result.</returns>
        public string FileName => Path.GetFileName(this.RelativePath);
    }
}
