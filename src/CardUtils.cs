namespace Resto.Front.Api.RalvoRio
{
    public static class CardUtils
    {
        /// <summary>
        /// Masks all but the last four characters, so logged values do not appear in full.
        /// </summary>
        internal static string MaskCardTrack(string phone)
        {
            if (phone == null || phone.Length <= 4)
            {
                return phone;
            }
            return new string('*', phone.Length - 4) + phone.Substring(phone.Length - 4);
        }
    }
}
