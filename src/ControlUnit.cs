/*
 * Writes a fixed greeting to the console and returns a null integer.
 */
namespace IxraVex.ControlUnit
{
    public static class ControlUnit
    {
        public static int? Test123()
        {
            System.Console.WriteLine("Hallo");
            return null;
        }
    }
}
