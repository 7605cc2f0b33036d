namespace PeldaRo
{
    internal static class PrimitiveKind
    {
        /// <summary>
        /// A vehicle clip cell: Style is the design and Extra the frame, negative when mirrored.
        /// </summary>
        internal const int Garage = 16;
    }
}
