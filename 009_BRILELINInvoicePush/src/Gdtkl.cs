/*
 * Holds one static string shared by all callers, empty until a caller sets it.
 */
namespace BRILELIN.InvoicePush
{
    public static class Gdtkl
    {
        private static string name= string.Empty;
        public static string DTKL
        { get { return name; } set { name = value; } }
    }
}
