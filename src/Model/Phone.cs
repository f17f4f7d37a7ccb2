/*
 * Holds one phone entry with its id, type, primary flag and number.
 */
using System;

namespace ROAHelper.Model
{
    public class Phone
    {
        public String id;
        public String type; //Mobile || Home || Work || Other
        public bool primary;
        public String phoneNumber;
    }
}
