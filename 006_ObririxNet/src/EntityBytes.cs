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

        /// <summary>
        /// The byte of T that SetAge writes: the one byte where two entities aged 1 and 2 differ, or
        /// -1 when the age is not held in a single byte.
        /// </summary>
        private static int Find()
        {
            T one = default, two = default;
            TSchema.SetAge(ref one, 1);
            TSchema.SetAge(ref two, 2);
            var a = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in one));
            var b = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in two));
            int at = -1;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == b[i]) continue;
                if (at >= 0) return -1;
                at = i;
            }
            return at;
        }
    }
}
