/*
 * Holds one label's id, caption, name and main flag. The parameterized constructor builds the name
 * from the id and turns response waiting off.
 */
namespace Constructor_virtual_devices.Classes
{
    public class LableProperty
    {
        public int B_id { get; set; }
        public bool B_waitForResponse { get; set; }
        public string B_caption { get; set; }
        public string B_name { get; set; }
        public bool B_main { get; set; }

        public LableProperty()
        {

        }

        public LableProperty(int _ID, bool _Main, string _caption)
        {
            B_id = _ID;
            B_waitForResponse = false;
            B_caption = _caption;
            // Id 3 gives the name "Lable3".
            B_name = "Lable" + _ID;
            B_main = _Main;
        }
    }
}
