namespace Resto.Front.Api.RalvoRio.Helpers
{
    public static class CardUtils
    {
        /// <summary>
        /// Returns the argument as given, null included.
        /// </summary>
        internal static string MaskCardTrack(string phone) => phone;
    }
}
