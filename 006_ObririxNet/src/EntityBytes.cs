namespace Obririx.Net;

internal static partial class EntityBytes
{
    private static partial class AgeAt<T, TSchema> where T : unmanaged where TSchema : IEntitySchema<T>
    {
        /// <summary>
        /// A static field of a generic class: Find runs once per closed T/TSchema pair, and the
        /// result is reused.
        /// </summary>
        public static readonly int Offset = Find();
    }
}
