/*
 * Creates one shared MainModule when the class is first used.
 */
namespace AOA
{
    public static class Global
    {
        public static MainModule Current;

        static Global()
        {
            Current = new MainModule();
        }
    }
}
