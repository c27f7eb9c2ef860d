/*
 * Pairs a log name with a numeric id.
 */
namespace Constructor_virtual_devices.Classes
{
    public class LogElement
    {
        public string NameLog;
        public int Id;

        public LogElement()
        {

        }
    }
}
