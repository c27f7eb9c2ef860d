/*
 * Holds the settings of one button: id, caption, name, flags, message text and a list of command
 * entries. The parameterized constructor derives the name from the id, turns response waiting off
 * and starts with an empty command list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Constructor_virtual_devices.Classes
{
    public class ButtonProperty
    {

        public int B_id { get; set; }
        public bool B_waitForResponse { get; set; }
        public string B_caption { get; set; }
        public string B_name { get; set; }
        public bool B_empty { get; set; }
        public string B_msg { get; set; }
        public bool B_main { get; set; }
        public List<Object> ID_index_Command { get; set; }


        public ButtonProperty()
        {

        }

        public ButtonProperty(int _ID, bool _Main,string _caption, string _Code)
        {
            B_id = _ID;
            B_waitForResponse = false;
            B_caption = _caption;
            // The name is built from the id, so id 4 gives "Button4".
            B_name = "Button" + _ID;
            B_empty = false;
            B_main = _Main;
            ID_index_Command = new List<Object>();
        }



    }
}
