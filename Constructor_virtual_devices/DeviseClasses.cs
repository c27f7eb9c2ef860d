/*
 * Plain data classes describe a virtual device: a VirtualDevise holds a name, a type, a
 * PropertiesClass and an ActionsClass. The properties hold an ordered list of rows, and each row
 * holds its own list of elements. Apart from creating empty lists, no class here has behavior, so
 * any rules on these values live in the code that fills them.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace Constructor_virtual_devices
{
    public class ActionsClass
    {
        public int pressButton { get; set; }
        public int setSlider { get; set; }
        public int setProperty { get; set; }
    }

    public class ElementsClass
    {
        public int id { get; set; }
        public bool lua { get; set; }
        public bool waitForResponse { get; set; }
        public string caption { get; set; }
        public string name { get; set; }
        public bool empty { get; set; }
        public string msg { get; set; }
        public int buttonIcon { get; set; }
        public bool favourite { get; set; }
        public bool main { get; set; }
    }

    public class PropertiesClass
    {
        public int deviceIcon { get; set; }
        public string currentIcon { get; set; }
        public string log { get; set; }
        public string logTemp { get; set; }
        public string mainLoop { get; set; }
        public bool visible { get; set; }

        public List<RowsClass> rows { get; set; }
        /// <summary>
        /// Starting rows as an empty list lets callers add to a new instance without a null check,
        /// though the public setter can still replace it with null.
        /// </summary>
        public PropertiesClass()
        {
            rows = new List<RowsClass>();
        }
    }

    public class RowsClass
    {
        public string type { get; set; }
        public List<ElementsClass> elements { get; set; }
        /// <summary>
        /// Elements start empty for the same reason as rows.
        /// </summary>
        public RowsClass()
        {
            elements = new List<ElementsClass>();
        }
    }

    public class VirtualDevise
    {
        public string name { get; set; }
        public string type { get; set; }
        public PropertiesClass properties { get; set; }
        public ActionsClass actions { get; set; }
        public bool CVD_Creating { get; set; }
    }

    /// <summary>
    /// Both properties are WPF Label controls rather than strings, so their text is read through
    /// each label's Content.
    /// </summary>
    public class MyItem
    {
        public Label Id { get; set; }
        public Label Name { get; set; }
    }
}
