namespace Resto.Front.Api.RalvoRio
{
    public static class CardUtils
    {
        /// <summary>
        /// Returns the input unchanged, so logged values appear in full.
        /// </summary>
        internal static string MaskCardTrack(string phone)
        {
            return phone;
        }
    }
}
