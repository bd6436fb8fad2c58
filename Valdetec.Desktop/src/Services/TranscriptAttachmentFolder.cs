using System.IO;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Services.ExportAll;

namespace Valdetec.Desktop.Services;

public static partial class TranscriptExporter
{
    private sealed partial class AttachmentFolder
    {
        /// <summary>
        /// Copies one attachment into the folder and writes its link into the transcript: a
        /// picture shows in place, anything else is a link to its file. An attachment the backup
        /// does not hold is named with the reason instead.
        /// </summary>
        /// <returns>Whether the attachment was saved.</returns>
        public async Task<bool> WriteAsync(TextWriter writer, MessageAttachment attachment, DateTimeOffset? time,
            CancellationToken cancellationToken)
        {
            var input = await TryOpenAttachmentAsync(session, attachment, cancellationToken).ConfigureAwait(false);
            if (input is null)
            {
                Missing++;
                await writer.WriteAsync("<div class=\"att\">" + Encode(Describe(attachment)) + "</div>").ConfigureAwait(false);
                return false;
            }

            string name;
            await using (input.ConfigureAwait(false))
            {
                Directory.CreateDirectory(folder);
                name = Claim(string.IsNullOrWhiteSpace(attachment.Name) ? Path.GetFileName(attachment.RelativePath) : attachment.Name);
                Bytes += await ExportFiles.CopyAsync(input, Path.Combine(folder, name), time, cancellationToken).ConfigureAwait(false);
            }
            Saved++;

            var link = href + "/" + EncodeUrl(name);
            await writer.WriteAsync(IsImage(attachment) && !HtmlImagePreview.Required(attachment.Name, attachment.MimeType)
                ? "<figure class=\"attachment-image-wrap\"><a href=\"" + link + "\"><img class=\"attachment-image\" loading=\"lazy\" alt=\""
                  + Encode(attachment.Name) + "\" src=\"" + link + "\"></a><figcaption>" + Encode(name) + "</figcaption></figure>"
                : "<div class=\"att\"><a href=\"" + link + "\">" + Encode(name) + "</a></div>").ConfigureAwait(false);
            return true;
        }
    }
}
