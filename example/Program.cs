/*
 * Builds the device object graph by copying each of three property objects into an ElementsClass
 * inside a RowsClass of its type, then prints it with Json.NET. Only when a port name is given
 * does it go on to talk to the module, one command at a time, reading lines until that command is
 * answered.
 */
using System;
using Constructor_virtual_devices;
using Constructor_virtual_devices.Classes;
using Newtonsoft.Json;
using ZalraRo.Ports;

namespace Example
{
    /// <summary>
    /// Builds a virtual device whose button runs IR commands, prints it as JSON and, given a port
    /// name, asks the IR module on that port for AT+INIT and ATI.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            var button = new ButtonProperty(1, true, "Power", "");
            // The command list mixes ints and a string, and it is turned into Lua later in the
            // list's order.
            button.ID_index_Command.AddRange(new Object[] { 3, "500", 4 });
            var lable = new LableProperty(2, false, "Volume");
            var slider = new SliderProperty(3, false, "Level");

            var buttons = new RowsClass { type = "button" };
            // Only the button carries generated Lua in msg, built for device id 42 from its
            // command list.
            buttons.elements.Add(new ElementsClass { id = button.B_id, lua = true, caption = button.B_caption, name = button.B_name, msg = LuaCodeGeneration.Lua(42, button.ID_index_Command), main = button.B_main });
            var lables = new RowsClass { type = "label" };
            lables.elements.Add(new ElementsClass { id = lable.B_id, caption = lable.B_caption, name = lable.B_name, main = lable.B_main });
            var sliders = new RowsClass { type = "slider" };
            sliders.elements.Add(new ElementsClass { id = slider.B_id, lua = true, caption = slider.B_caption, name = slider.B_name, msg = slider.B_msg, main = slider.B_main });

            var device = new VirtualDevise
            {
                name = "TV",
                type = "virtual_device",
                properties = new PropertiesClass { visible = true },
                actions = new ActionsClass { pressButton = 1, setSlider = 1, setProperty = 1 }
            };
            // The rows are added in button, label, slider order, and the JSON keeps that order.
            device.properties.rows.AddRange(new[] { buttons, lables, sliders });
            Console.WriteLine(JsonConvert.SerializeObject(device, Formatting.Indented));

            if (args.Length == 0)
                return;
            // The constructor opens the port at once with a 1000 ms read timeout, so a bad name
            // throws here.
            using (var port = new SerialPort(args[0], 9600, 1000))
            {
                // The same ending is appended on writes and cut off by reads.
                port.NewLine = "\r\n";
                foreach (var command in new[] { "AT+INIT", "ATI" })
                {
                    port.WriteLine(command);
                    string line;
                    // The module's echo of the command is printed too, and the loop ends on "#OK"
                    // or "#ERROR". A module that stays silent makes ReadLine throw
                    // TimeoutException.
                    do
                    {
                        line = port.ReadLine();
                        Console.WriteLine(line);
                    } while (line != "#OK" && line != "#ERROR");
                }
            }
        }
    }
}
