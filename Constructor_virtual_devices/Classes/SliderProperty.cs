/*
 * Holds one slider's id, caption, name, message and main flag. The parameterized constructor
 * derives the name from the id, sets the message to "Code" and turns response waiting off.
 */
namespace Constructor_virtual_devices.Classes
{
    public class SliderProperty
    {
        public int B_id { get; set; }
        public bool B_waitForResponse { get; set; }
        public string B_caption { get; set; }
        public string B_name { get; set; }
        public string B_msg { get; set; }
        public bool B_main { get; set; }

        public SliderProperty()
        {

        }

        public SliderProperty(int _ID, bool _Main, string _caption)
        {
            B_id = _ID;
            B_waitForResponse = false;
            B_caption = _caption;
            // Id 2 gives the name "Slider2".
            B_name = "Slider" + _ID;
            B_msg = "Code";
            B_main = _Main;
        }



    }
}
