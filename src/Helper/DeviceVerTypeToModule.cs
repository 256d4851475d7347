namespace Bots.Terminal.App.Helper
{
    public static class DeviceVerTypeToModule
    {
        /// <summary>
        /// The module in a VER reply "module,version"; empty for an empty or malformed reply.
        /// </summary>
        public static string Parse(string verReply)
        {
            string[] parts = (verReply ?? string.Empty).Trim().Split(',');
            return parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0 ? parts[0] : string.Empty;
        }
    }
}
