namespace Resto.Front.Api.RalvoRio.Helpers
{
    public static class CardUtils
    {
        /// <summary>
        /// Masks all but the last four characters; null and values of four or fewer stay as given.
        /// </summary>
        internal static string MaskCardTrack(string phone) => Resto.Front.Api.RalvoRio.CardUtils.MaskCardTrack(phone);
    }
}
