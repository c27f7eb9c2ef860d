/*
 * Builds Lua script text from a mixed command list, one line per int or string entry. Entries of
 * other types are skipped, and an empty list yields "".
 */
using System;
using System.Collections.Generic;

namespace Constructor_virtual_devices.Classes
{
    public static class LuaCodeGeneration
    {
        public static string Lua(int ID_Devise, List<Object> Command)
        {
            string Code = "";

            foreach (var com in Command)
            {

                if (com is int)
                {
                    int ID = (int)com;
                    // The value is lowered by one before output, so entry 3 for device 7 becomes
                    // fibaro:call(7, "setValue", "2");
                    ID--;
                    Code +=  " fibaro:call(" + ID_Devise + ", " + "\"" +"setValue"+ "\"" + ", " + "\"" + ID + "\"" + ");" ;
                    Code += "\n";
                }
                if (com is string)
                {
                    // The string is inserted unquoted, so "500" yields fibaro:sleep(500);
                    Code += "fibaro:sleep(" + com + ");";
                    Code += "\n";
                }
            }


            return Code;
        }


    }
}
