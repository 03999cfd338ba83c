// Stand-in for the licence client library and the licence server it talks to. No licence
// server can be had here, so every check-out is refused: CheckOut answers -15 ("Cannot connect
// to server") for a named server and -13 ("No servers specified") for an empty one. Nothing
// passes it.
namespace LicenseServerClient
{
    public static class LicenseClient
    {
        public static int CheckOut(string server, string feature, bool borrow)
        {
            return string.IsNullOrWhiteSpace(server) ? -13 : -15;
        }

        public static void CheckInAll() { }
    }
}
