/*
 * Checks that Json.NET writes a virtual device with every public property as a key, in declared
 * order, and reads it back to the same text. It also checks that button commands become Lua lines
 * in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Constructor_virtual_devices;
using Constructor_virtual_devices.Classes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class VirtualDeviceTests
    {
        [Fact]
        public void DeviceSavesAndReadsAsJsonWithThePropertyNamesAsKeys()
        {
            var row = new RowsClass { type = "button" };
            row.elements.Add(new ElementsClass { id = 1, lua = true, caption = "Power", name = "Button1", msg = "fibaro:sleep(500);\n", main = true });
            var device = new VirtualDevise
            {
                name = "TV",
                type = "virtual_device",
                properties = new PropertiesClass { deviceIcon = 3, mainLoop = "", visible = true },
                actions = new ActionsClass { pressButton = 1, setSlider = 2, setProperty = 3 },
                CVD_Creating = true
            };
            device.properties.rows.Add(row);

            string json = JsonConvert.SerializeObject(device);
            var saved = JObject.Parse(json);
            // Reflection order must match the JSON key order exactly, so no property is renamed,
            // skipped or reordered, including CVD_Creating.
            Assert.Equal(typeof(VirtualDevise).GetProperties().Select(p => p.Name), saved.Properties().Select(p => p.Name));
            Assert.Equal(typeof(ElementsClass).GetProperties().Select(p => p.Name), ((JObject)saved["properties"]["rows"][0]["elements"][0]).Properties().Select(p => p.Name));
            Assert.Equal(2, (int)saved["actions"]["setSlider"]);

            var read = JsonConvert.DeserializeObject<VirtualDevise>(json);
            Assert.Equal("Power", read.properties.rows[0].elements[0].caption);
            // A round trip must give identical text, so nothing is lost or defaulted when reading.
            Assert.Equal(json, JsonConvert.SerializeObject(read));
        }

        [Fact]
        public void ButtonCommandsBecomeLuaInListOrder()
        {
            var button = new ButtonProperty(4, true, "Power", "");
            button.ID_index_Command.AddRange(new Object[] { 3, "500", 2.5, 1 });

            // The expected text holds one fibaro:call each for 3 and 1, in order, and one
            // fibaro:sleep for "500". The double 2.5 adds nothing.
            Assert.Equal(" fibaro:call(7, \"setValue\", \"2\");\nfibaro:sleep(500);\n fibaro:call(7, \"setValue\", \"0\");\n",
                LuaCodeGeneration.Lua(7, button.ID_index_Command));
            // An empty list yields an empty string.
            Assert.Equal("", LuaCodeGeneration.Lua(7, new List<Object>()));
        }
    }
}
