#nullable enable annotations

namespace Calrivan.Client.Capture
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Calrivan.Client.Capture.Bookmark))]
    internal sealed partial class BookmarkJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
