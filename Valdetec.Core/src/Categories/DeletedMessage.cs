namespace Valdetec.Core.Categories;

// A deleted message together with the chat it belonged to. The decoded
// content uses the same `Message` shape as a live row, so whatever happens
// to a decoded message reaches deleted rows exactly the same way it reaches
// live ones.
public sealed record DeletedMessage(
	long ChatRowId,
	Message Message);
